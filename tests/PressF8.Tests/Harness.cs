/*
 * Starts one SiteServer for the whole test run and gives the tests the steps they need to drive
 * the shell. The static constructor creates a temporary files directory and starts the server on a
 * free loopback port, so SiteUrl is fixed before any helper runs. WriteIni points shell.ini at
 * that server, and Open builds MainForm from that file and pumps the UI until the shell log
 * reports the site loaded. The log helpers read only the bytes appended after an offset taken
 * earlier. Test parallelization is off for the assembly, so every test shares this one server and
 * log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PressF8.Core;
using PressF8.Shell;
using PressF8.Site;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PressF8.Tests
{
    /// <summary>The site stand-in on a free port, and the steps a person takes with the shell.</summary>
    public static class Harness
    {
        /// <summary>
        /// A new GUID for each run keeps files left by earlier runs out of the directory that the
        /// server serves under shell-files/.
        /// </summary>
        public static readonly string FilesDir = Path.Combine(Path.GetTempPath(), "pf8-files-" + Guid.NewGuid().ToString("N"));
        public static readonly string SiteUrl;
        public static readonly string ShellExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PressF8.exe");

        /// <summary>
        /// The directory must exist before SiteServer receives it, and SiteUrl is set only after
        /// Start, so any test that reads SiteUrl finds a running server.
        /// </summary>
        static Harness()
        {
            Directory.CreateDirectory(FilesDir);
            int port = FreePort();
            new SiteServer(port, FilesDir).Start();
            SiteUrl = "http://localhost:" + port + "/";
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port. The listener is stopped at once so
            // that the caller can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Writes shell.ini pointing at the stand-in, plus the given lines.</summary>
        public static void WriteIni(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Program.ConfigPath));
            File.WriteAllLines(Program.ConfigPath, new[] { "site_url=" + SiteUrl }.Concat(lines));
        }

        /// <summary>Loads shell.ini and shows MainForm as Program.Main does, until the site has loaded.</summary>
        public static MainForm Open()
        {
            // Continuations from the form's async work post to this context on the test thread,
            // where Until's DoEvents loop runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The offset is taken before the form exists, so only this Open's load line counts and
            // not one left by an earlier test.
            long start = LogLength();
            var form = new MainForm(ShellConfig.Load(Program.ConfigPath));
            form.Show();
            // The log text written since start is the failure message, so a timeout shows what the
            // shell did log.
            Assert.True(Until(() => LogSince(start).Contains("sitio cargado OK")), LogSince(start));
            return form;
        }

        /// <summary>
        /// Depth-first and pre-order: a control is tested before its children, and the first match
        /// wins. Returns null when nothing in the tree matches.
        /// </summary>
        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                var found = child as T;
                if (found != null && match(found))
                    return found;
                found = Find(child, match);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>A double-click on the stand-in's link whose text starts with the given text.</summary>
        public static void ClickLink(Control form, string text)
        {
            // Takes the first ListBox in the tree, whatever it holds.
            var list = Find<ListBox>(form, l => true);
            // FindIndex returns -1 when no item starts with the text, and SelectedIndex -1 leaves
            // nothing selected.
            list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(i => i.ToString().StartsWith(text));
            // OnDoubleClick is protected, so reflection raises the list's DoubleClick handlers as
            // a user's double-click would, with no mouse input.
            typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(list, new object[] { EventArgs.Empty });
        }

        /// <summary>Pumps the UI until the condition holds; false after the timeout.</summary>
        public static bool Until(Func<bool> condition, int seconds = 20)
        {
            // The condition is checked before any wait, so a condition that already holds returns
            // true at once. With seconds = 1 and a condition that stays false, it pumps about
            // fifty 20 ms rounds and returns false; JobTests uses this as a one-second pump.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static long LogLength()
        {
            // Returns 0 when the log file is missing, which matches LogSince returning "" in that
            // case.
            return File.Exists(ShellLog.LogPath) ? new FileInfo(ShellLog.LogPath).Length : 0;
        }

        public static string LogSince(long offset)
        {
            if (!File.Exists(ShellLog.LogPath))
                return "";
            var bytes = File.ReadAllBytes(ShellLog.LogPath);
            // If the log shrank after the offset was taken, for example after rotation, an offset
            // of 5000 on a 300-byte file clamps to 300 and yields "" instead of an out-of-range
            // error.
            offset = Math.Min(offset, bytes.Length);
            return Encoding.UTF8.GetString(bytes, (int)offset, bytes.Length - (int)offset);
        }

        /// <summary>The built PressF8.exe under mono, as the start script runs it.</summary>
        public static Process RunShell(string arguments)
        {
            // The executable path is quoted so spaces in the base directory survive.
            // UseShellExecute false makes Process.Start launch mono directly.
            return Process.Start(new ProcessStartInfo("mono", "\"" + ShellExe + "\" " + arguments) { UseShellExecute = false });
        }

        public static string Post(string url, string contentType, string body)
        {
            using (var client = new WebClient())
            {
                // UploadString sends a POST and returns the response body as a string. An error
                // status from the server surfaces as a WebException.
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return client.UploadString(url, body);
            }
        }
    }
}
