/*
 * Checks the rules beneath the shell's jobs: ShellConfig's defaults and save/load round trip,
 * off-screen geometry, the update policy's version test and retry marker, manifest and pairing
 * validation, the PKCE challenge, and the session script's token check. Most tests call the static
 * parsers and policies directly. The geometry and update-refusal tests open MainForm through
 * Harness and read the shell log. NextTime reads the time from the second pipe-separated field of
 * a retry marker.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using PressF8.Core;
using PressF8.Shell;
using Xunit;
using static PressF8.Tests.Harness;

namespace PressF8.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void ConfigDefaultsAndRoundTrip()
        {
            // The file lives in a directory that does not exist, so Load must fall back to the
            // defaults.
            string path = Path.Combine(Path.GetTempPath(), "pf8-" + Guid.NewGuid().ToString("N"), "shell.ini");
            var config = ShellConfig.Load(path);
            Assert.Equal("http://localhost:5080/", config.SiteUrl);
            // When unset, UpdateBaseUrl falls back to SiteUrl.
            Assert.Equal(config.SiteUrl, config.UpdateBaseUrl);
            Assert.False(config.UpdateAllowInsecure || config.AlwaysOnTop || config.HasGeometry || config.Maximized);

            config.AlwaysOnTop = true;
            // A negative X must survive the round trip.
            config.X = -20;
            config.Y = 30;
            config.W = 800;
            config.H = 600;
            config.Maximized = true;
            config.LastUpdateAttempt = UpdatePolicy.NextAttemptMarker("1.2.3", null);
            config.Save(path);
            // These keys are appended after Save, so Load must also read lines that Save did not
            // write.
            File.AppendAllText(path, "update_base_url=https://updates.example.com/\nupdate_allow_insecure=true\n");
            var loaded = ShellConfig.Load(path);
            Assert.Equal(new[] { -20, 30, 800, 600 }, new[] { loaded.X, loaded.Y, loaded.W, loaded.H });
            Assert.True(loaded.AlwaysOnTop && loaded.Maximized && loaded.HasGeometry && loaded.UpdateAllowInsecure);
            Assert.Equal(config.LastUpdateAttempt, loaded.LastUpdateAttempt);
            Assert.Equal("https://updates.example.com/", loaded.UpdateBaseUrl);
        }

        [Fact]
        public void GeometryOffEveryScreenIsNotRestored()
        {
            // A window at 20000, 20000 lies on no screen: its size is kept but its location is
            // not.
            WriteIni("x=20000", "y=20000", "w=640", "h=480");
            using (var form = Open())
            {
                Assert.Equal(new Size(640, 480), form.Size);
                Assert.NotEqual(new Point(20000, 20000), form.Location);
            }
        }

        [Fact]
        public void UpdatePolicyInstallsOnlyANewerVersionNotHeldBack()
        {
            string verdict;
            // A newer version installs. An equal or older one does not, and neither does a
            // comparison with an unparsable version.
            Assert.True(UpdatePolicy.ShouldInstall("0.2.0", "0.1.0", null, out verdict));
            Assert.False(UpdatePolicy.ShouldInstall("0.1.0", "0.1.0", null, out verdict));
            Assert.False(UpdatePolicy.ShouldInstall("0.0.9", "0.1.0", null, out verdict));
            Assert.False(UpdatePolicy.ShouldInstall("0.10", "x", null, out verdict));

            // A marker for 0.2.0 holds that version back but not the newer 0.3.0. A marker whose
            // time lies long past no longer holds it back.
            string marker = UpdatePolicy.NextAttemptMarker("0.2.0", null);
            Assert.False(UpdatePolicy.ShouldInstall("0.2.0", "0.1.0", marker, out verdict));
            Assert.Contains("siguiente intento desde", verdict);
            Assert.True(UpdatePolicy.ShouldInstall("0.3.0", "0.1.0", marker, out verdict));
            Assert.True(UpdatePolicy.ShouldInstall("0.2.0", "0.1.0", "0.2.0|2020-01-01T00:00:00.0000000Z|1", out verdict));

            // Passing the previous marker puts the next attempt more than 12 hours later than the
            // first marker's time.
            string again = UpdatePolicy.NextAttemptMarker("0.2.0", marker);
            Assert.True(NextTime(again) - NextTime(marker) > TimeSpan.FromHours(12));
        }

        [Fact]
        public void ManifestNeedsVersionUrlAndSha256()
        {
            // 64 characters is the length of a SHA-256 hex digest. A non-numeric version, a
            // missing url or a short hash each make the manifest invalid, and input that is not
            // JSON yields null.
            string sha = new string('a', 64);
            Assert.True(UpdateManifest.Parse("{\"version\":\"1.0.0\",\"url\":\"https://x/a.exe\",\"sha256\":\"" + sha + "\"}").IsValid());
            Assert.False(UpdateManifest.Parse("{\"version\":\"uno\",\"url\":\"https://x/a.exe\",\"sha256\":\"" + sha + "\"}").IsValid());
            Assert.False(UpdateManifest.Parse("{\"version\":\"1.0.0\",\"sha256\":\"" + sha + "\"}").IsValid());
            Assert.False(UpdateManifest.Parse("{\"version\":\"1.0.0\",\"url\":\"https://x/a.exe\",\"sha256\":\"abc\"}").IsValid());
            Assert.Null(UpdateManifest.Parse("<html>"));
        }

        [Fact]
        public void UpdateRefusesAWrongHashPlainHttpAndAHeldBackVersion()
        {
            string installerLog = Path.Combine(Path.GetDirectoryName(ShellLog.LogPath), "instalador-stand-in.log");
            // The installer log's size taken here must be unchanged at the end, so none of the
            // cases ran the installer.
            long installerRuns = File.Exists(installerLog) ? new FileInfo(installerLog).Length : 0;
            // Each row holds the published hash (null means the true one), the extra ini line and
            // the log text expected. In the second row, false follows the true that WriteIni adds,
            // and the expected https refusal shows that the later line wins.
            var cases = new[]
            {
                new[] { new string('0', 64), "update_allow_insecure=true", "SHA-256 NO COINCIDE" },
                new[] { null, "update_allow_insecure=false", "el manifest solo se acepta por https" },
                new[] { null, "last_update_attempt=" + UpdatePolicy.NextAttemptMarker("9.0.0", null), "siguiente intento desde" },
            };
            foreach (var c in cases)
            {
                JobTests.PublishUpdate(c[0]);
                WriteIni("update_allow_insecure=true", c[1]);
                long start = LogLength();
                using (Open())
                    Assert.True(Until(() => LogSince(start).Contains(c[2])), LogSince(start));
                // No case may reach the installing step.
                Assert.DoesNotContain("instalando", LogSince(start));
            }
            Assert.Equal(installerRuns, File.Exists(installerLog) ? new FileInfo(installerLog).Length : 0);
        }

        [Fact]
        public void ChallengeMatchesRfc7636AppendixB()
        {
            // A fixed verifier and challenge pair, as the test name gives.
            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
                ShellSessionFlow.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        }

        [Fact]
        public void SessionScriptRefusesATokenThatCouldBreakOut()
        {
            // A token made of letters, digits, dots, hyphens and underscores is embedded in single
            // quotes. A quote, a newline, a space, an empty token or null gives null instead of a
            // script.
            Assert.Contains("'abc.DEF-123_x'", ShellSessionFlow.SessionScript("abc.DEF-123_x", "http://localhost:5080/"));
            foreach (var token in new[] { "a');alert(1);//", "abc\n", "a b", "", null })
                Assert.Null(ShellSessionFlow.SessionScript(token, "http://localhost:5080/"));
        }

        [Fact]
        public void PairingAdmitsOnlyUrlAndJsonSafeCharacters()
        {
            // Letters, digits, hyphens and underscores pass. An escaped quote, & and =, a slash,
            // an escaped newline or an empty value fails, and text that is not JSON yields null.
            Assert.True(ShellPairing.Parse("{\"pairing\":\"Ab-9_z\"}").IsValid());
            foreach (var unsafeValue in new[] { "a\\\"b", "a&b=c", "a/b", "a\\nb", "" })
                Assert.False(ShellPairing.Parse("{\"pairing\":\"" + unsafeValue + "\"}").IsValid());
            Assert.Null(ShellPairing.Parse("no json"));
        }

        private static DateTime NextTime(string marker)
        {
            // RoundtripKind keeps the trailing Z, so the parsed time stays UTC.
            return DateTime.Parse(marker.Split('|')[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
