/*
 * Tests each job of the shell end to end. Each test either runs the built executable through
 * RunShell or opens MainForm in-process through Harness.Open. Results are read from the shell log,
 * from shell.ini, from the autostart run value and from the installer's own log. Most tests
 * rewrite shell.ini first so that settings from an earlier test do not carry over. PublishUpdate
 * puts the bundled installer and a version.json for 9.0.0 into the served files directory, and
 * RuleTests reuses it for its refusal cases.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using PressF8.Core;
using PressF8.Shell;
using Xunit;
using static PressF8.Tests.Harness;

// Every test stays synchronous: Mono's WinForms context posts to the first UI thread, so the
// tests must all run on that one thread.
#pragma warning disable xUnit1031

namespace PressF8.Tests
{
    /// <summary>One test a job of the shell, through the program as it joins its parts.</summary>
    public class JobTests
    {
        /// <summary>
        /// The installer appends a line here, beside the shell log, each time it runs; the tests
        /// read this file to tell whether it ran.
        /// </summary>
        private static readonly string InstallerLog = Path.Combine(
            Path.GetDirectoryName(ShellLog.LogPath), "instalador-stand-in.log");

        [Fact]
        public void StartShowsTheSiteAndLogsIt()
        {
            // With no extra lines, shell.ini holds only site_url.
            WriteIni();
            long start = LogLength();
            using (var shell = RunShell(""))
            {
                // The 40-second limit allows for starting a separate mono process. HasExited still
                // false shows the shell keeps running after loading, so the test ends it with
                // Kill.
                Assert.True(Until(() => LogSince(start).Contains("sitio cargado OK: " + SiteUrl), 40), LogSince(start));
                Assert.False(shell.HasExited);
                shell.Kill();
            }
            // The startup line must name the configured site URL.
            Assert.Contains("inicio del shell (sitio " + SiteUrl + ")", LogSince(start));
        }

        [Fact]
        public void AutostartArgumentSetsAndRemovesTheRunValue()
        {
            // The test runs on and then off, so it leaves autostart disabled. Each run must exit
            // by itself with code 0 within 30 seconds.
            foreach (var state in new[] { "on", "off" })
            {
                using (var shell = RunShell("--autostart " + state))
                {
                    Assert.True(shell.WaitForExit(30000));
                    Assert.Equal(0, shell.ExitCode);
                }
                // The check uses ShellExe, the path the child process ran from.
                Assert.Equal(state == "on", Autostart.IsEnabled(ShellExe));
            }
        }

        [Fact]
        public void PinKeepsTheWindowOnTopAndSavesIt()
        {
            WriteIni();
            using (var form = Open())
            {
                // Setting Checked runs the box's handler. TopMost and the saved AlwaysOnTop must
                // both change at once, without closing the form.
                Find<CheckBox>(form, c => c.Text.Contains("Siempre visible")).Checked = true;
                Assert.True(form.TopMost);
                Assert.True(ShellConfig.Load(Program.ConfigPath).AlwaysOnTop);
            }
        }

        [Fact]
        public void AutostartBoxShowsAndWritesTheRunValue()
        {
            WriteIni();
            // The run value is enabled beforehand for the test host's ExecutablePath, which is the
            // path the in-process form checks, so the box must open already ticked and clearing it
            // must remove the value.
            Autostart.Set(true, Application.ExecutablePath);
            using (var form = Open())
            {
                var box = Find<CheckBox>(form, c => c.Text == "Iniciar con Windows");
                Assert.True(box.Checked);
                box.Checked = false;
                Assert.False(Autostart.IsEnabled(Application.ExecutablePath));
            }
        }

        [Fact]
        public void GeometryIsSavedOnCloseAndRestored()
        {
            WriteIni();
            using (var form = Open())
            {
                // The geometry is saved when the form closes, so the ini must then hold exactly
                // 40, 50, 700, 500 with Maximized false, and the second Open must put the form
                // back at those bounds.
                form.Bounds = new Rectangle(40, 50, 700, 500);
                form.Close();
            }
            var config = ShellConfig.Load(Program.ConfigPath);
            Assert.Equal(new[] { 40, 50, 700, 500 }, new[] { config.X, config.Y, config.W, config.H });
            Assert.False(config.Maximized);
            using (var form = Open())
                Assert.Equal(new Rectangle(40, 50, 700, 500), form.Bounds);
        }

        [Fact]
        public void NavigationKeepsTheSiteInsideAndHandsOutTheRest()
        {
            // A link with target _blank to a host outside the site exercises the new-window path.
            // ClickLink later double-clicks its entry in the form's link list.
            File.WriteAllText(Path.Combine(FilesDir, "links.html"),
                "<title>Enlaces</title><a href=\"https://ayuda.example.org/x\" target=\"_blank\">Ayuda</a>");
            WriteIni();
            using (var form = Open())
            {
                var view = Find<WebView2>(form, v => true);
                long start = LogLength();
                // The query and fragment are added so the test can check that Source keeps them
                // while the log does not: the expected line ends at the path, followed directly by
                // CRLF.
                view.CoreWebView2.Navigate(SiteUrl + "shell-files/links.html?token=secreto#frag");
                Assert.True(Until(() => LogSince(start).Contains("sitio cargado OK: " + SiteUrl + "shell-files/links.html\r\n")));

                // These three navigations go to another https host, a non-web scheme and an
                // unparsable string, and each must produce its own classified log line.
                view.CoreWebView2.Navigate("https://otro.example.com/ruta?correo=a@b.c");
                view.CoreWebView2.Navigate("ftp://archivos.example.com/a");
                view.CoreWebView2.Navigate("no es una url");
                ClickLink(form, "Ayuda");
                // The condition never holds, so this only pumps the UI for one second while the
                // navigations and the click are processed.
                Until(() => false, 1);
                string log = LogSince(start);
                Assert.Contains("navegación fuera del sitio, delegada: otro.example.com\r\n", log);
                Assert.Contains("navegación BLOQUEADA a esquema no web: ftp", log);
                Assert.Contains("navegación BLOQUEADA: URI ilegible", log);
                // Neither the query value, the query key nor the host of the _blank link may
                // appear in the log.
                Assert.DoesNotContain("secreto", log);
                Assert.DoesNotContain("correo", log);
                Assert.DoesNotContain("ayuda.example.org", log);
                // Splitting on the phrase and subtracting one counts its occurrences. Exactly two
                // are expected, one for the off-site https navigation and one for the _blank link.
                Assert.Equal(2, log.Split(new[] { "no se pudo abrir enlace externo (https)" }, StringSplitOptions.None).Length - 1);
                // Source still shows the in-site page with its query and fragment, so none of the
                // later navigations replaced it.
                Assert.Equal(SiteUrl + "shell-files/links.html?token=secreto#frag", view.Source.ToString());
            }
        }

        [Fact]
        public void GoogleSignInGetsAPairingAndReachesTheBrowserStep()
        {
            WriteIni();
            using (var form = Open())
            {
                long start = LogLength();
                // Reaching the browser step means the server opened a pairing. The next assertion
                // also rules out the refusal line.
                ClickLink(form, "Ingresar con Google");
                Assert.True(Until(() => LogSince(start).Contains("ingreso con Google: no se pudo abrir el navegador")), LogSince(start));
                Assert.DoesNotContain("el servidor no abrió emparejamiento", LogSince(start));
                // The window title must return to PressF8 once the attempt ends.
                Assert.True(Until(() => form.Text == "PressF8"));
            }
        }

        [Fact]
        public void PollingClaimsTheSessionOnlyWithTheRightVerifier()
        {
            WriteIni();
            // The callbacks do nothing. Sondear is private, so reflection lets the test run the
            // polling step on its own.
            var signIn = new ShellSignIn(ShellConfig.Load(Program.ConfigPath), s => Task.FromResult(0), s => { });
            var sondear = typeof(ShellSignIn).GetMethod("Sondear", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var right in new[] { true, false })
            {
                string verifier = ShellSessionFlow.NewVerifier();
                // This starts a pairing with the verifier's challenge, then authorizes it by
                // posting form fields as the browser step would, with the role admin.
                var pairing = ShellPairing.Parse(Post(SiteUrl + "shell/session/start", "application/json",
                    "{\"code_challenge\":\"" + ShellSessionFlow.Challenge(verifier) + "\"}"));
                Post(ShellSessionFlow.AuthorizeUrl(SiteUrl, pairing.Pairing), "application/x-www-form-urlencoded",
                    "email=ana%40example.com&role=admin");
                // Only the verifier whose challenge opened the pairing may claim the session. A
                // fresh verifier must get null. Blocking on Result is acceptable because the tests
                // stay on one thread.
                var session = ((Task<ShellSession>)sondear.Invoke(signIn,
                    new object[] { pairing.Pairing, right ? verifier : ShellSessionFlow.NewVerifier() })).Result;
                if (right)
                    Assert.Equal("admin", session.Role);
                else
                    Assert.Null(session);
            }

            // A site that cannot be reached ends the polling with no session, as a refused claim does.
            WriteIni("site_url=http://localhost:" + FreePort() + "/");
            // FreePort returns a port with no listener, so every poll fails to connect.
            var offline = new ShellSignIn(ShellConfig.Load(Program.ConfigPath), s => Task.FromResult(0), s => { });
            Assert.Null(((Task<ShellSession>)sondear.Invoke(offline, new object[] { "p", "v" })).Result);
        }

        [Fact]
        public void UpdateDownloadsChecksAndRunsTheInstaller()
        {
            // Null publishes the installer's true hash, so the check must pass.
            PublishUpdate(null);
            // Insecure updates are allowed because the server speaks plain http.
            WriteIni("update_allow_insecure=true");
            using (var shell = RunShell(""))
                Assert.True(shell.WaitForExit(60000), LogSince(0));
            // The installer runs as a separate process, so the test waits for its log to record
            // the /S argument.
            Assert.True(Until(() => File.Exists(InstallerLog) && File.ReadAllText(InstallerLog).Contains("ejecutado: /S")));
            // The attempt marker must start with the version just tried and a pipe.
            Assert.StartsWith("9.0.0|", ShellConfig.Load(Program.ConfigPath).LastUpdateAttempt);
        }

        [Fact]
        public void DiagnosticLogRotatesPastItsCap()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ShellLog.LogPath));
            // The file is one byte over 200 KiB, so the next Write must rotate.
            File.WriteAllText(ShellLog.LogPath, new string('x', 200 * 1024 + 1));
            ShellLog.Write("prueba de rotación");
            var lines = File.ReadAllLines(ShellLog.LogPath);
            // The rotation marker is the first line and the new entry the second, so the old
            // content is gone.
            Assert.Equal("--- registro rotado ---", lines[0]);
            // Each entry starts with a timestamp in this format, then two spaces and the bracketed
            // version.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss").Length, lines[1].IndexOf("  ["));
            Assert.EndsWith("[" + Program.AppVersion + "] prueba de rotación", lines[1]);
        }

        /// <summary>version.json for 9.0.0 with the installer stand-in beside it; sha256 null = its true hash.</summary>
        internal static void PublishUpdate(string sha256)
        {
            // The installer is copied from the test output directory into the served files.
            byte[] installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe"));
            File.WriteAllBytes(Path.Combine(FilesDir, "Installer.exe"), installer);
            using (var sha = SHA256.Create())
                sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "");
            File.WriteAllText(Path.Combine(FilesDir, "version.json"), "{\"version\":\"9.0.0\",\"url\":\"" + SiteUrl +
                "shell-files/Installer.exe\",\"sha256\":\"" + sha256 + "\"}");
        }
    }
}
