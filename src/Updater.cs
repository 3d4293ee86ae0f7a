/*
 * Brings a local client in line with a JSON manifest from the update server. Run fetches the
 * manifest with retries and reads the file entries, download base, managed directories and client
 * list from it. It then checks each local file by size and SHA-256, reusing a hash cache keyed on
 * length and write time. Files that differ are shared out to worker threads through one locked
 * queue, while the calling thread polls their progress and raises the callbacks. Each file is
 * downloaded to a temp file, unpacked if it is gzipped, checked against its hash and moved into
 * place. When the manifest enables it, unlisted files inside the managed directories are then
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace OtcLauncher
{
    /// <summary>
    /// Talks to the update server, compares the manifest with local files and
    /// downloads what is missing.
    ///
    /// Several connections at once: when every request has to wait for the server,
    /// one file at a time loses that wait in full. With a handful of connections the
    /// wait of one file overlaps the transfer of the others.
    /// </summary>
    class Updater
    {
        readonly Config _cfg;
        readonly string _root;
        /// <summary>
        /// Hash cache under the root. It is saved after the scan, every five seconds while
        /// downloading, and on every way out of Run, so finished work survives a stop or crash.
        /// </summary>
        readonly HashCache _cache;
        /// <summary>
        /// Holds the .part and .out files of downloads in progress. CleanTmp empties it only after
        /// a successful download run.
        /// </summary>
        readonly string _tmpDir;
        /// <summary>
        /// File name of the running executable. A manifest entry with this name at the root is
        /// treated as the launcher itself.
        /// </summary>
        readonly string _launcherName;

        /// <summary>
        /// Set only by Cancel, possibly from another thread. It is volatile so the worker threads
        /// and loops see it without taking a lock.
        /// </summary>
        volatile bool _cancel;
        /// <summary>
        /// Set by a worker whose file failed after all retries. Other workers stop taking files,
        /// and running transfers abort at their next progress callback through ThrowIfCancelled.
        /// </summary>
        volatile bool _stop;

        /// <summary>
        /// Set in DownloadOne once the launcher's own entry has been written beside the executable.
        /// Run then finishes with the message SELFUPDATE instead of a file count.
        /// </summary>
        public bool SelfUpdatePending { get; private set; }
        public string SelfUpdateNewFile { get; private set; }

        /// <summary>Everything the window can show beyond the two bars: phase, counters, speed, time left.</summary>
        public class Stats
        {
            public int    Phase;          // 0 - scanning, 1 - downloading, 2 - done
            public int    FilesOnServer;
            public int    FilesQueued;
            public int    FilesDone;
            public long   BytesDone;
            public long   BytesTotal;
            public double Speed;          // bytes per second
            public double SecondsLeft;    // NaN when not known
        }

        /// <summary>
        /// Every callback starts as an empty delegate, so it can be invoked without a null check.
        /// OnLog is also called from the download worker threads, not only from the thread running
        /// Run.
        /// </summary>
        public Action<string>                   OnStatus        = delegate {};
        public Action<string>                   OnLog           = delegate {};
        public Action<double, string>           OnFileProgress  = delegate {}; // 0..1, name
        public Action<double, string>           OnTotalProgress = delegate {}; // 0..1, text
        public Action<string>                   OnSpeed         = delegate {};
        public Action<List<ClientEntry>>        OnClients       = delegate {};
        public Action<bool, string>             OnFinished      = delegate {}; // ok, message
        public Action<Stats>                    OnStats         = delegate {};

        /// <summary>
        /// Only stores settings and derives paths; the temp directory and the hash cache both live
        /// inside the client root.
        /// </summary>
        public Updater(Config cfg, string root)
        {
            _cfg = cfg;
            _root = root;
            _tmpDir = Path.Combine(_root, ".launcher-tmp");
            _cache = new HashCache(Path.Combine(_root, ".launcher-cache"));
            _launcherName = Path.GetFileName(Application.ExecutablePath);
        }

        /// <summary>
        /// Only raises the flag. Run notices it at the next check, stops the workers and ends with
        /// OnFinished(false, ...).
        /// </summary>
        public void Cancel() { _cancel = true; }

        /// <summary>
        /// Both flags become OperationCanceledException, so every stop unwinds through the same
        /// catch blocks. _cancel is checked first, so a player stop keeps its own reason even when
        /// a failure also set _stop.
        /// </summary>
        void ThrowIfCancelled()
        {
            if (_cancel) throw new OperationCanceledException("Stopped by the player.");
            if (_stop) throw new OperationCanceledException("Stopped after another file failed.");
        }

        /// <summary>
        /// Kept for the Stats objects reported from DownloadAll, which has no access to the entry
        /// list.
        /// </summary>
        int _manifestCount;

        /// <summary>
        /// Performs the whole update synchronously and blocks the calling thread. A cancellation
        /// ends as a stopped finish; any other exception is logged and passed to OnFinished as its
        /// message.
        /// </summary>
        public void Run()
        {
            try
            {
                Directory.CreateDirectory(_tmpDir);
                // Hiding the folder is cosmetic, so a failure here is ignored.
                try { File.SetAttributes(_tmpDir, FileAttributes.Hidden | FileAttributes.Directory); } catch { }

                OnStatus("Contacting the update server...");
                OnFileProgress(0, "");
                OnTotalProgress(0, "");
                OnSpeed("");

                var manifest = FetchManifest();
                // ReadEntries throws when no valid file is listed, so an empty manifest ends as an
                // error before any local file is touched.
                var entries = ReadEntries(manifest);
                _manifestCount = entries.Count;
                string baseUrl = ResolveBaseUrl(manifest);
                bool deleteExtra = Json.Bool(manifest, "delete_extra", false);
                var managedDirs = ReadManagedDirs(manifest);
                OnClients(ReadClients(manifest));

                OnLog(string.Format("Manifest: {0} files, version {1}", entries.Count, Json.Num(manifest, "version", 0)));

                // --- which files need downloading -----------------------
                OnStatus("Checking local files...");
                var todo = new List<Entry>();
                long todoBytes = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    ThrowIfCancelled();
                    var e = entries[i];
                    // Progress goes from 0 towards 1 as entries are checked; for example, entry 5
                    // of 20 reports 0.25.
                    OnTotalProgress(i / (double)Math.Max(1, entries.Count), "checking " + e.Path);
                    if (NeedsDownload(e)) { todo.Add(e); todoBytes += e.TransferSize; }
                    // Stats are sent for every sixteenth entry and for the last one. With 40
                    // entries, i & 15 is zero at 0, 16 and 32, and 39 is sent as the last, so
                    // there are four reports.
                    if ((i & 15) == 0 || i == entries.Count - 1)
                        OnStats(new Stats { Phase = 0, FilesOnServer = entries.Count, FilesQueued = todo.Count, FilesDone = i + 1, SecondsLeft = double.NaN });
                }
                // Hashes computed during the scan are kept even when nothing needs downloading.
                _cache.Save();

                // Early exit when everything matches: extra files are still removed, but the temp
                // directory is left as it is.
                if (todo.Count == 0)
                {
                    OnStats(new Stats { Phase = 2, FilesOnServer = entries.Count, FilesDone = entries.Count, SecondsLeft = double.NaN });
                    OnTotalProgress(1, "done");
                    OnFileProgress(0, "");
                    if (deleteExtra) RemoveExtraFiles(entries, managedDirs);
                    OnStatus("The client is up to date.");
                    OnFinished(true, "The client is up to date.");
                    return;
                }

                // DownloadAll throws on a stop or failure, so the deletion and the success message
                // below run only when every queued file has arrived.
                DownloadAll(baseUrl, todo, todoBytes);

                if (deleteExtra)
                    RemoveExtraFiles(entries, managedDirs);

                CleanTmp();
                _cache.Save();

                OnFileProgress(0, "");
                OnTotalProgress(1, "done");
                OnSpeed("");
                OnStats(new Stats {
                    Phase = 2, FilesOnServer = entries.Count, FilesQueued = todo.Count,
                    FilesDone = todo.Count, BytesDone = todoBytes, BytesTotal = todoBytes,
                    SecondsLeft = double.NaN });
                // The launcher could not overwrite itself, so its new copy waits in the .new file.
                // The message is the fixed word SELFUPDATE rather than a file count.
                if (SelfUpdatePending)
                {
                    OnStatus("Launcher updated - restarting...");
                    OnFinished(true, "SELFUPDATE");
                }
                else
                {
                    OnStatus(string.Format("Updated {0} files.", todo.Count));
                    OnFinished(true, string.Format("Updated {0} files.", todo.Count));
                }
            }
            catch (OperationCanceledException)
            {
                // Cache is saved on a stop too, so files already hashed or downloaded are not
                // hashed again next time.
                _cache.Save();
                OnSpeed("");
                OnStatus("Stopped.");
                OnFinished(false, "Stopped by the player.");
            }
            catch (Exception ex)
            {
                _cache.Save();
                OnSpeed("");
                OnStatus("Update error.");
                OnLog("ERROR: " + ex.Message);
                OnFinished(false, ex.Message);
            }
        }

        // ---------------------------------------------------------------

        public const int MaxRetries = 3;

        /// <summary>
        /// Up to three attempts to fetch the manifest, sleeping 700, 1400 and 2100 ms after the
        /// failed ones. Parse errors, a non-object answer and an "error" field each become an
        /// exception with its own text.
        /// </summary>
        Dictionary<string, object> FetchManifest()
        {
            // t=..ticks: defeat intermediate caches.
            string url = _cfg.ManifestUrl;
            // A ticks value makes every request URL unique. It is joined with & when the address
            // already has a query and with ? otherwise.
            url += (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

            string text = null;
            Exception last = null;
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                ThrowIfCancelled();
                try { text = Http.GetString(url); break; }
                catch (Exception ex)
                {
                    last = ex;
                    OnLog(string.Format("Could not download the manifest (attempt {0}/{1}): {2}", attempt, MaxRetries, ex.Message));
                    // The wait grows with each attempt and also follows the third failure, before
                    // the loop ends.
                    Thread.Sleep(700 * attempt);
                }
            }
            // The message quotes the configured address, without the added ticks parameter.
            if (text == null) throw new Exception("Could not download the file list from the server.\n" + (last != null ? last.Message : "") + "\nAddress: " + _cfg.ManifestUrl);

            object parsed;
            try { parsed = Json.Parse(text); }
            catch (FormatException) { throw new Exception("The server replied with something that is not a manifest (HTML instead of JSON?).\nCheck the address: " + _cfg.ManifestUrl); }
            var m = parsed as Dictionary<string, object>;
            if (m == null) throw new Exception("The manifest has a wrong format (a JSON object was expected).");
            string err = Json.Str(m, "error", null);
            if (!string.IsNullOrEmpty(err)) throw new Exception("The server reported an error: " + err);
            return m;
        }

        /// <summary>
        /// Entries without a path or a hash are skipped silently. Backslashes in paths become
        /// slashes and leading slashes are removed before the path is validated, so "\data\a.dat"
        /// becomes "data/a.dat".
        /// </summary>
        List<Entry> ReadEntries(Dictionary<string, object> manifest)
        {
            object raw;
            if (!manifest.TryGetValue("files", out raw) || !(raw is List<object>))
                throw new Exception("The manifest has no file list.");

            var list = new List<Entry>();
            foreach (var o in (List<object>)raw)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                string path = Json.Str(d, "path", null);
                string sha  = Json.Str(d, "sha256", null);
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sha)) continue;
                path = path.Replace('\\', '/').TrimStart('/');
                if (!SafeRelPath(path)) { OnLog("Skipped a suspicious path: " + path); continue; }
                list.Add(new Entry
                {
                    Path   = path,
                    Size   = Json.Num(d, "size", 0),
                    Sha256 = sha.ToLowerInvariant(),
                    Gz     = Json.Bool(d, "gz", false),
                    GzSize = Json.Num(d, "gzsize", 0),
                });
            }
            // Also reached when every entry was skipped as invalid or unsafe.
            if (list.Count == 0) throw new Exception("The manifest is empty.");
            return list;
        }

        /// <summary>
        /// base_url is resolved relative to the manifest address, and "files/" next to the manifest
        /// is used when it is absent. For a manifest at .../upd/manifest.json, the default gives
        /// .../upd/files/. An absolute base_url replaces the address completely. A trailing slash
        /// is always added so entry paths can be appended.
        /// </summary>
        string ResolveBaseUrl(Dictionary<string, object> manifest)
        {
            string b = Json.Str(manifest, "base_url", null);
            var mUri = new Uri(_cfg.ManifestUrl);
            Uri res = string.IsNullOrEmpty(b) ? new Uri(mUri, "files/") : new Uri(mUri, b);
            string u = res.ToString();
            return u.EndsWith("/") ? u : u + "/";
        }

        /// <summary>
        /// Non-string items and unsafe names are dropped. Accepted directories are stored with
        /// slashes only and without slashes at either end.
        /// </summary>
        List<string> ReadManagedDirs(Dictionary<string, object> manifest)
        {
            var dirs = new List<string>();
            object raw;
            if (manifest.TryGetValue("managed_dirs", out raw) && raw is List<object>)
                foreach (var o in (List<object>)raw)
                {
                    string d = o as string;
                    if (!string.IsNullOrEmpty(d) && SafeRelPath(d))
                        dirs.Add(d.Replace('\\', '/').Trim('/'));
                }
            return dirs;
        }

        /// <summary>
        /// A client is kept only when its exe is a safe name without '/', so it sits in the root.
        /// An empty name falls back to the exe.
        /// </summary>
        List<ClientEntry> ReadClients(Dictionary<string, object> manifest)
        {
            var list = new List<ClientEntry>();
            object raw;
            if (manifest.TryGetValue("clients", out raw) && raw is List<object>)
                foreach (var o in (List<object>)raw)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    string exe = Json.Str(d, "exe", null);
                    string name = Json.Str(d, "name", null);
                    if (string.IsNullOrEmpty(exe) || !SafeRelPath(exe) || exe.IndexOf('/') >= 0) continue;
                    list.Add(new ClientEntry { Name = string.IsNullOrEmpty(name) ? exe : name, Exe = exe });
                }
            return list;
        }

        /// <summary>
        /// Rejects an empty path, any colon, a rooted path, and any segment that is "..", ".",
        /// blank or ends in a space or dot. For example, "data/../x" fails on "..", "a//b" fails on
        /// its blank segment, and "maps/" fails on its empty last segment.
        /// </summary>
        static bool SafeRelPath(string p)
        {
            if (string.IsNullOrEmpty(p)) return false;
            p = p.Replace('\\', '/');
            if (p.IndexOf(':') >= 0) return false;
            if (p.StartsWith("/") || p.StartsWith("\\")) return false;
            foreach (var part in p.Split('/'))
                if (part == ".." || part == "." || part.Trim().Length == 0 || part != part.TrimEnd(' ', '.')) return false;
            if (p.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Expects a path that has already passed SafeRelPath. Slashes are turned into the platform
        /// separator before combining.
        /// </summary>
        string FullPath(string rel)
        {
            return Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// A missing file or a wrong size needs a download without any hashing. Otherwise the
        /// cached hash is used when length and write time both match; if not, the file is hashed
        /// and the result cached. The cache key is the entry path, even for the launcher, whose
        /// bytes come from the running executable.
        /// </summary>
        bool NeedsDownload(Entry e)
        {
            // Only a root-level entry whose name matches the executable, ignoring case, counts as
            // the launcher.
            bool isLauncher = string.Equals(Path.GetFileName(e.Path), _launcherName, StringComparison.OrdinalIgnoreCase)
                              && e.Path.IndexOf('/') < 0;
            string path = isLauncher ? Application.ExecutablePath : FullPath(e.Path);

            var fi = new FileInfo(path);
            if (!fi.Exists) return true;
            if (fi.Length != e.Size) return true;

            long ticks = fi.LastWriteTimeUtc.Ticks;
            string cached = _cache.Get(e.Path, fi.Length, ticks);
            string hash = cached ?? Hash.File(path);
            if (cached == null) _cache.Set(e.Path, fi.Length, ticks, hash);
            return !string.Equals(hash, e.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------------
        //  Downloading, several files at once
        // ------------------------------------------------------------------

        void DownloadAll(string baseUrl, List<Entry> todo, long todoBytes)
        {
            // Configured parallelism is clamped to 1..8 and then to the file count, so three files
            // never start more than three threads.
            int workers = Math.Max(1, Math.Min(8, _cfg.Parallel));
            workers = Math.Min(workers, todo.Count);

            OnLog(string.Format("To download: {0} files ({1}), {2} connections at once",
                                todo.Count, Fmt.Size(todoBytes), workers));

            // Largest first: the tail of the queue is then made of small files and
            // several workers can finish the last of them side by side.
            todo.Sort(delegate(Entry a, Entry b) { return b.TransferSize.CompareTo(a.TransferSize); });

            // Queue, inflight, doneBytes, doneCount and failure are shared with the workers and
            // only touched while holding sync.
            var queue = new Queue<Entry>(todo);
            // An entry is removed only on success, so a failed or stopped file keeps its partial
            // count in later snapshots.
            var inflight = new Dictionary<Entry, long>();      // file -> bytes got so far
            long doneBytes = 0;
            int doneCount = 0;
            Exception failure = null;
            object sync = queue;

            // Each worker takes the next entry under the lock and exits when a flag is set or the
            // queue is empty. A cancellation simply ends the thread. Any other error records the
            // first failure and sets _stop, which winds down the others.
            Action worker = delegate
            {
                while (true)
                {
                    Entry e;
                    lock (sync)
                    {
                        if (_cancel || _stop || queue.Count == 0) return;
                        e = queue.Dequeue();
                        inflight[e] = 0;
                    }
                    try
                    {
                        DownloadOne(baseUrl, e, delegate(long got, long total, double speed)
                        {
                            // Invoked by Http.Download on this worker thread, replacing the
                            // running byte count of this file.
                            lock (sync) inflight[e] = got;
                        });
                        lock (sync)
                        {
                            inflight.Remove(e);
                            doneBytes += e.TransferSize;
                            doneCount++;
                        }
                        OnLog("OK: " + e.Path);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        // Only the first failure is kept; later ones caused by the same stop are
                        // dropped.
                        lock (sync) { if (failure == null) failure = ex; }
                        _stop = true;
                        return;
                    }
                }
            };

            var threads = new List<Thread>();
            for (int i = 0; i < workers; i++)
            {
                var t = new Thread(new ThreadStart(worker));
                // Background threads do not keep the process alive if the window closes
                // mid-download.
                t.IsBackground = true;
                t.Name = "download-" + i;
                threads.Add(t);
                t.Start();
            }

            // --------------- progress reporting for the worker threads --------------
            var speedWatch = Stopwatch.StartNew();
            long lastBytes = 0;
            long lastTick = 0;
            long lastCacheSave = 0;
            double speed = 0;
            long total = Math.Max(1, todoBytes);
            string lastStatus = null;
            string lastSpeed = null;

            // Liveness is read before the snapshot, so the pass after the last worker ends still
            // reports the final totals before breaking.
            while (true)
            {
                bool alive = false;
                foreach (var t in threads) if (t.IsAlive) { alive = true; break; }

                // One snapshot under the lock, so the three bars agree with each other.
                Entry current = null;
                long currentGot = 0;
                long snapBytes;
                int snapDone, snapFlying;
                lock (sync)
                {
                    snapBytes = doneBytes;
                    snapDone = doneCount;
                    snapFlying = inflight.Count;
                    foreach (var kv in inflight)
                    {
                        snapBytes += kv.Value;
                        // The file bar follows the largest file in flight, and the text counts how
                        // many others are running beside it.
                        if (current == null || kv.Key.TransferSize > current.TransferSize)
                        { current = kv.Key; currentGot = kv.Value; }   // the biggest of them all
                    }
                }

                long tick = speedWatch.ElapsedMilliseconds;
                // Speed is recomputed at most once per second from the byte difference. For
                // example, 3,000,000 bytes over 1200 ms gives 2,500,000 bytes per second.
                if (tick - lastTick >= 1000)
                {
                    speed = (snapBytes - lastBytes) * 1000.0 / Math.Max(1, tick - lastTick);
                    lastBytes = snapBytes;
                    lastTick = tick;
                }

                if (current != null)
                {
                    long size = Math.Max(1, current.TransferSize);
                    OnFileProgress(currentGot / (double)size,
                        current.Path + "   " + Fmt.Size(currentGot) + " / " + Fmt.Size(current.TransferSize)
                        + (snapFlying > 1 ? string.Format("   (+{0} more)", snapFlying - 1) : ""));
                }
                // The fraction is capped at 1, and total is at least 1 so a zero byte count cannot
                // divide by zero.
                OnTotalProgress(Math.Min(snapBytes, todoBytes) / (double)total,
                    Fmt.Size(snapBytes) + " / " + Fmt.Size(todoBytes));

                OnStats(new Stats {
                    Phase = 1,
                    FilesOnServer = _manifestCount, FilesQueued = todo.Count, FilesDone = snapDone,
                    BytesDone = Math.Min(snapBytes, todoBytes), BytesTotal = todoBytes,
                    Speed = speed,
                    SecondsLeft = speed > 1 ? (todoBytes - snapBytes) / speed : double.NaN });

                string sp = Fmt.Speed(speed);
                // Speed and status are only sent when their text changes, not on every 150 ms
                // pass.
                if (sp != lastSpeed) { OnSpeed(sp); lastSpeed = sp; }

                string status = string.Format("Downloading: {0} of {1} files", snapDone, todo.Count);
                if (status != lastStatus) { OnStatus(status); lastStatus = status; }

                // A long update must not be lost if the launcher is killed mid-way.
                if (tick - lastCacheSave >= 5000) { _cache.Save(); lastCacheSave = tick; }

                if (!alive) break;
                Thread.Sleep(150);
            }
            OnSpeed("");

            // A player stop takes priority. Otherwise the first worker failure is rethrown with
            // its message only.
            if (_cancel) throw new OperationCanceledException("Stopped by the player.");
            if (failure != null) throw new Exception(failure.Message);
        }

        delegate void ProgressCb(long got, long total, double speed);

        /// <summary>
        /// Up to three attempts for one file. Each downloads to a .part file named from the path's
        /// hash, unpacks it if gzipped, checks the SHA-256 and moves the result into place. A
        /// failed attempt deletes its temp files and waits 800, then 1600 ms, with no wait after
        /// the last. A cancellation is rethrown at once without retrying.
        /// </summary>
        void DownloadOne(string baseUrl, Entry e, ProgressCb progress)
        {
            bool isLauncher = string.Equals(Path.GetFileName(e.Path), _launcherName, StringComparison.OrdinalIgnoreCase)
                              && e.Path.IndexOf('/') < 0;

            // The launcher cannot replace its own running executable - write it to
            // a side file instead.
            string dest = isLauncher ? Application.ExecutablePath + ".new" : FullPath(e.Path);

            // "?v=" hash keeps proxies/CDNs from serving an old copy for a new version.
            string url = baseUrl + Http.EncodePath(e.Path) + (e.Gz ? ".gz" : "") + "?v=" + e.Sha256.Substring(0, Math.Min(12, e.Sha256.Length));

            string tmp = Path.Combine(_tmpDir, Hash.Text(e.Path) + ".part");
            Exception last = null;

            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                ThrowIfCancelled();
                try
                {
                    Http.ProgressCb cb = delegate(long got, long total, double speed)
                    { ThrowIfCancelled(); progress(got, total > 0 ? total : e.TransferSize, speed); };

                    Http.Download(url, tmp, e.TransferSize, cb);

                    string got;
                    string file;
                    if (e.Gz)
                    {
                        // Unpacks into a .out file beside the .part and returns the hash of the
                        // unpacked bytes, which is compared below.
                        got = Unpack.GunzipAndHash(tmp, tmp + ".out");
                        file = tmp + ".out";
                    }
                    else
                    {
                        got = Hash.File(tmp);
                        file = tmp;
                    }

                    // A mismatch throws an IOException, so it is retried like a network error.
                    if (!string.Equals(got, e.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Wrong checksum for " + e.Path);

                    string dir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // For a plain file the .part itself is moved; for a gzipped one the .out is
                    // moved and the leftover .part is deleted.
                    Replace(file, dest);
                    if (e.Gz) SafeDelete(tmp);

                    if (isLauncher)
                    {
                        SelfUpdatePending = true;
                        SelfUpdateNewFile = dest;
                    }
                    else
                    {
                        var nfi = new FileInfo(dest);
                        // Stores the expected hash with the new file's length and write time, so
                        // the next scan skips hashing it. The launcher is not cached because its
                        // bytes went to the .new file.
                        _cache.Set(e.Path, nfi.Length, nfi.LastWriteTimeUtc.Ticks, e.Sha256);
                    }
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    OnLog(string.Format("{0} - proba {1}/{2} nieudana: {3}", e.Path, attempt, MaxRetries, ex.Message));
                    SafeDelete(tmp);
                    SafeDelete(tmp + ".out");
                    if (attempt < MaxRetries) Thread.Sleep(800 * attempt);
                }
            }
            throw new Exception("Could not download the file: " + e.Path + "\n" + (last != null ? last.Message : ""));
        }

        /// <summary>
        /// Makes twelve tries 250 ms apart, about three seconds, clearing read-only before deleting
        /// the old file. A final attempt outside the loop lets its exception reach DownloadOne's
        /// retry.
        /// </summary>
        static void Replace(string src, string dest)
        {
            // The game may have the old file open for a moment - retry briefly.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    if (File.Exists(dest))
                    {
                        try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                        File.Delete(dest);
                    }
                    File.Move(src, dest);
                    return;
                }
                catch (IOException) { Thread.Sleep(250); }
                catch (UnauthorizedAccessException) { Thread.Sleep(250); }
            }
            // last attempt - let it throw
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(src, dest);
        }

        static void SafeDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        /// <summary>
        /// Deletes files under the managed directories that the manifest does not list, comparing
        /// paths without regard to case. A file that cannot be deleted is skipped. Empty subfolders
        /// are removed afterwards, but each managed directory itself is kept.
        /// </summary>
        void RemoveExtraFiles(List<Entry> entries, List<string> managedDirs)
        {
            // Only inside directories the server explicitly owns - never touch the
            // player's own files elsewhere.
            if (managedDirs == null || managedDirs.Count == 0) return;

            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries) wanted.Add(e.Path);

            foreach (var dir in managedDirs)
            {
                string full = FullPath(dir);
                if (!Directory.Exists(full)) continue;
                string[] files;
                try { files = Directory.GetFiles(full, "*", SearchOption.AllDirectories); }
                catch { continue; }

                foreach (var f in files)
                {
                    // Removing the root prefix and separators gives the manifest-style path, so a
                    // root of C:\Game and a file C:\Game\maps\old.map give "maps/old.map".
                    string rel = f.Substring(_root.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
                    if (wanted.Contains(rel)) continue;
                    try
                    {
                        File.SetAttributes(f, FileAttributes.Normal);
                        File.Delete(f);
                        _cache.Remove(rel);
                        OnLog("Removed a file that is not on the server: " + rel);
                    }
                    catch { }
                }
                RemoveEmptyDirs(full, false);
            }
        }

        /// <summary>
        /// Children are handled before their parent, so a chain of nested empty folders disappears
        /// in one call. Errors are ignored.
        /// </summary>
        static void RemoveEmptyDirs(string dir, bool removeSelf)
        {
            try
            {
                foreach (var d in Directory.GetDirectories(dir))
                    RemoveEmptyDirs(d, true);
                if (removeSelf && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir);
            }
            catch { }
        }

        /// <summary>
        /// Deletes only files directly in the temp folder; failures are ignored.
        /// </summary>
        void CleanTmp()
        {
            try { foreach (var f in Directory.GetFiles(_tmpDir)) SafeDelete(f); }
            catch { }
        }
    }
}
