/*
 * Gives each test a throwaway copy of the built exe in a unique temp folder, with its own HOME,
 * plus a second copy with extra bytes to serve as the update. Serve starts a Python update server
 * script with a version and notes and reads the port it prints. Start then runs the exe under mono
 * with http_proxy pointed at that port, or with no proxy if Serve was not called. Static helpers
 * find windows by text through xdotool, click them, and poll conditions for up to 30 seconds. Stop
 * and Dispose end every process started here and delete the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace UplayOffline.Tests
{
    // A copy of the built exe in its own folder and HOME, started under mono, with the update server
    // stand-in beside it. Stop ends every process whose command line names the folder.
    sealed class App : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, and Stop relies on this folder path
        /// appearing in every child's command line.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "uo-" + Guid.NewGuid().ToString("N"));
        public string Exe { get { return Path.Combine(Dir, "UplayOffline.exe"); } }
        public string Update { get { return Path.Combine(Dir, "update.exe"); } }
        public string Home { get { return Path.Combine(Dir, "home"); } }
        public readonly List<string> Output = new List<string>();
        /// <summary>
        /// Zero means no server is running; Start then sets no proxy.
        /// </summary>
        int port;

        // The update served is a copy of the exe with bytes added.
        public App()
        {
            Directory.CreateDirectory(Home);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UplayOffline.exe"), Exe);
            File.Copy(Exe, Update);
            File.AppendAllText(Update, "2.3");
        }

        /// <summary>
        /// HOME is per test, so the app's config folder lives under Dir; a missing log reads as
        /// empty, and Until calls keep polling instead of failing.
        /// </summary>
        public string Log { get { string p = Path.Combine(Home, ".config", "UplayOffline", "log.txt"); return File.Exists(p) ? File.ReadAllText(p) : ""; } }
        int Ports() { lock (Output) return Output.Count(r => r.StartsWith("port ")); }

        public void Serve(string version, params string[] notes)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Each argument is quoted: the script, the update path, the version, then each note.
            Process p = Child("python3", string.Join(" ", new[] { Path.Combine(root, "stubs", "update_server.py"), Update, version }.Concat(notes).Select(a => "\"" + a + "\"")));
            p.StartInfo.RedirectStandardOutput = true;
            p.OutputDataReceived += (s, e) => { lock (Output) if (e.Data != null) Output.Add(e.Data); };
            // Output keeps every line from earlier servers, so the count taken before starting
            // makes a second Serve in the same test wait for its own new port line.
            int n = Ports();
            p.Start();
            p.BeginOutputReadLine();
            Until(() => Ports() > n, "сервер");
            // The last port line is parsed after its five-character prefix, so "port 8123" gives
            // 8123.
            lock (Output) port = int.Parse(Output.Last(r => r.StartsWith("port ")).Substring(5));
        }

        public Process Start()
        {
            Process p = Child("mono", "\"" + Exe + "\"");
            if (port != 0) p.StartInfo.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            p.Start();
            return p;
        }

        Process Child(string file, string args)
        {
            ProcessStartInfo si = new ProcessStartInfo(file, args) { UseShellExecute = false };
            // Inherited proxy variables are removed so the runner's environment cannot redirect
            // the app; only Start adds http_proxy back, and only when a server is running.
            foreach (string v in new[] { "http_proxy", "https_proxy", "HTTP_PROXY", "HTTPS_PROXY" }) si.EnvironmentVariables.Remove(v);
            si.EnvironmentVariables["HOME"] = Home;
            return new Process { StartInfo = si };
        }

        public static void Until(Func<bool> ok, string what)
        {
            Stopwatch w = Stopwatch.StartNew();
            // Polls every 100 ms and throws a TimeoutException carrying what after 30 seconds.
            while (!ok()) { if (w.ElapsedMilliseconds > 30000) throw new TimeoutException(what); Thread.Sleep(100); }
        }

        public static string Xdo(string args)
        {
            Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Returns trimmed standard output, which is empty when a search finds no window.
            return p.StandardOutput.ReadToEnd().Trim();
        }

        // Mono names each control's X window after its Text, in UTF-8 bytes that xdotool reads as Latin-1.
        public static string Window(string text)
        {
            // Only the first matching window id is used; the result is empty when nothing matches.
            return Xdo("search --onlyvisible --name \"" + Encoding.GetEncoding("iso-8859-1").GetString(Encoding.UTF8.GetBytes(text)) + "\"").Split('\n')[0];
        }
        public static bool Shows(string text) { return Window(text) != ""; }

        public static void Click(string text)
        {
            Until(() => Shows(text), text);
            Thread.Sleep(500);
            // Moves to 5,5 inside that control's own window, so the click lands on the control
            // found by its text.
            Xdo("mousemove --window " + Window(text) + " 5 5 click 1");
        }

        public void Stop()
        {
            // Both the mono process and the Python server have a path under Dir in their command
            // lines, so both are killed; processes that vanish or cannot be read are skipped.
            foreach (string d in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(Dir)) Process.GetProcessById(int.Parse(Path.GetFileName(d))).Kill(); }
                catch { }
            Until(() => !Shows("UplayOffline"), "остановка");
            // Resetting the port makes a later Start without Serve run with no proxy.
            port = 0;
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
