/*
 * Builds a throwaway setup for each test. A temporary folder gets a copy of stubs/sample/server,
 * served by the local Server on a free port. A game folder gets the sample launcher.ini, rewritten
 * to that port. Tests change either side through Put and SetIni, run the updater directly with
 * Update or the whole window with Open, and wait with Until. Dispose closes the opened windows,
 * stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using OtcLauncher;
using UpdateServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OtcLauncher.Tests
{
    /// <summary>
    /// A copy of the sample server folder served by the server stand-in on a free port, and an
    /// empty game folder whose launcher.ini is the sample's, pointed at that port.
    /// </summary>
    sealed class Site : IDisposable
    {
        public readonly string Dir, ServerDir, Game, Ini;
        public readonly int Port;
        readonly Server _server;

        /// <summary>
        /// Found once per test run by walking up from the test binaries to the first folder that
        /// contains stubs/sample.
        /// </summary>
        public static readonly string Sample = FindSample();

        public Site(bool sampleFiles = true)
        {
            Dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            ServerDir = Path.Combine(Dir, "server");
            Game = Path.Combine(Dir, "game");
            Directory.CreateDirectory(Path.Combine(ServerDir, "files"));
            Directory.CreateDirectory(Game);
            string sample = Path.Combine(Sample, "server");
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(sample.Length + 1);
                // With sampleFiles false, the server's files folder stays empty, so its manifest
                // lists no files.
                if (!sampleFiles && rel.StartsWith("files")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ServerDir, rel)));
                File.Copy(f, Path.Combine(ServerDir, rel));
            }
            // Binding port 0 lets the system pick a free port, which is read and released for the
            // server to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new Server(ServerDir, Port);
            Ini = Path.Combine(Game, "launcher.ini");
            File.WriteAllText(Ini, File.ReadAllText(Path.Combine(Sample, "launcher.ini")).Replace("127.0.0.1:8080", "127.0.0.1:" + Port));
        }

        static string FindSample()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "sample"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "sample");
        }

        /// <summary>
        /// The server rebuilds its manifest from disk on each request, so a file put here shows up
        /// in the next check.
        /// </summary>
        public void Put(string rel, string text)
        {
            string path = Path.Combine(ServerDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Local(string rel) { return Path.Combine(Game, rel); }

        public void SetIni(string key, string value) { Config.Save(Ini, key, value, null); }

        public sealed class Result
        {
            public bool Ok;
            public string Message;
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// Counts only log lines starting with "OK: ".
            /// </summary>
            public int Downloaded { get { return Log.FindAll(l => l.StartsWith("OK: ")).Count; } }
        }

        /// <summary>One update check as the window runs it, on this thread.</summary>
        public Result Update(Action<Updater> hook = null)
        {
            var r = new Result();
            var u = new Updater(Config.Load(Ini), Game);
            // The lock lets OnLog be called from several threads at once.
            u.OnLog = s => { lock (r.Log) r.Log.Add(s); };
            u.OnFinished = (ok, msg) => { r.Ok = ok; r.Message = msg; };
            // The hook runs after the handlers above are set, so it can replace them; a replaced
            // OnLog leaves Log empty.
            if (hook != null) hook(u);
            u.Run();
            return r;
        }

        readonly List<Form> _forms = new List<Form>();

        /// <summary>The window as Program.Main builds it, shown; Dispose closes it.</summary>
        public MainForm Open()
        {
            var form = new MainForm(Config.Load(Ini), Game, Ini);
            // Kept so Dispose can close every window a test opened, including earlier ones it has
            // replaced.
            _forms.Add(form);
            form.Show();
            return form;
        }

        public static void Until(Func<bool> done, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var sw = Stopwatch.StartNew();
            // Polls the condition and pumps window messages between tries so the form can handle
            // events; the test fails after 20 seconds.
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < 20000, "timed out waiting at line " + line);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            // Depth-first: a control's children are searched before its later siblings, and null
            // means no match.
            foreach (Control c in root.Controls)
            {
                T t = c as T;
                if (t != null && (match == null || match(t))) return t;
                t = Find(c, match);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>Stops the server: its address then refuses connections.</summary>
        public void Stop() { _server.Dispose(); }

        public void Dispose()
        {
            foreach (Form f in _forms) f.Close();
            Stop();
            // Deletion errors are ignored, for instance when a file is still held open.
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
