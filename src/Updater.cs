using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using PressF8.Core;

namespace PressF8.Shell
{
    /// <summary>
    /// Auto-update en segundo plano:
    ///
    /// Un Task de fondo baja version.json bajo update_base_url. Si la
    /// política de UpdatePolicy lo permite, baja el instalador (mismo host,
    /// https salvo override), verifica SHA-256, registra el intento en la
    /// configuración ANTES de lanzar y ejecuta el instalador en silencio
    /// (/S), cerrando esta instancia.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// Tope del instalador en la descarga: la transferencia se corta
        /// al pasarlo.
        /// </summary>
        private const long MaxDownloadBytes = 100L * 1024 * 1024;

        /// <summary>
        /// Lanza la revisión en background: no bloquea el arranque, resultado
        /// solo en el log local.
        /// </summary>
        public static void CheckInBackground(ShellConfig config, string configPath, string currentVersion, Form owner)
        {
            // The task is discarded. Every exception is caught inside it so none goes unobserved.
            _ = Task.Run(() =>
            {
                try
                {
                    Check(config, configPath, currentVersion, owner);
                }
                catch (Exception ex)
                {
                    ShellLog.Write("auto-update: excepción no prevista — " + ex.Message);
                }
            });
        }

        private static void Check(ShellConfig config, string configPath, string currentVersion, Form owner)
        {
            var baseUrl = config.UpdateBaseUrl.TrimEnd('/');
            Uri manifestUri;
            // The manifest path is fixed under update_base_url.
            if (!Uri.TryCreate(baseUrl + "/shell-files/version.json", UriKind.Absolute, out manifestUri))
            {
                ShellLog.Write("auto-update: update_base_url ilegible — se ignora");
                return;
            }

            // HTTPS obligatorio salvo override deliberado
            // (UpdateAllowInsecure = update_allow_insecure=true).
            if (!config.UpdateAllowInsecure && manifestUri.Scheme != Uri.UriSchemeHttps)
            {
                ShellLog.Write("auto-update: el manifest solo se acepta por https (update_base_url=" +
                               manifestUri.Scheme + "://…) — se ignora");
                return;
            }

            string raw;
            try
            {
                // FetchText uses a 10 s timeout.
                raw = FetchText(manifestUri);
            }
            catch (Exception ex)
            {
                // Sin red, DNS o TLS fallido: se sigue con la versión actual.
                ShellLog.Write("auto-update: sin acceso al manifest (" + ex.Message + ") — se sigue con la versión actual");
                return;
            }

            var manifest = UpdateManifest.Parse(raw);
            if (manifest == null || !manifest.IsValid())
            {
                ShellLog.Write("auto-update: manifest ilegible o inválido — se ignora");
                return;
            }

            Uri artifactUri;
            if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out artifactUri))
            {
                ShellLog.Write("auto-update: URL del instalador ilegible — se ignora");
                return;
            }

            // El instalador debe venir del mismo host que dio el manifest, salvo
            // override deliberado (update_allow_insecure=true cubre tests locales).
            if (!config.UpdateAllowInsecure)
            {
                // Only scheme and host are compared. Ports are not, so another port on the same
                // host passes.
                if (artifactUri.Scheme != Uri.UriSchemeHttps ||
                    !string.Equals(artifactUri.Host, manifestUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    ShellLog.Write("auto-update: el instalador debe venir por https del mismo host que el manifest (" +
                                   artifactUri.Scheme + "://" + artifactUri.Host + ") — se ignora");
                    return;
                }
            }

            string verdict;
            // When the policy declines, its verdict is the only trace in the log.
            if (!UpdatePolicy.ShouldInstall(manifest.Version, currentVersion, config.LastUpdateAttempt, out verdict))
            {
                ShellLog.Write("auto-update: " + verdict);
                return;
            }

            // Si la ventana ya cerró (el usuario salió en pleno chequeo), no
            // hay nada que actualizar: evita una descarga huérfana que nadie
            // instala.
            if (owner.IsDisposed || !owner.IsHandleCreated)
            {
                ShellLog.Write("auto-update: la ventana ya se cerró — no se descarga nada");
                return;
            }

            ShellLog.Write("auto-update: " + verdict + " — descargando");

            // Each attempt gets a fresh random folder, so leftovers from earlier attempts never
            // collide with this download.
            string stagedDir = Path.Combine(Path.GetTempPath(), "pf8-" + Path.GetRandomFileName());
            string setupPath = Path.Combine(stagedDir, "PressF8EscritorioSetup-v" + manifest.Version + ".exe");
            try
            {
                Directory.CreateDirectory(stagedDir);
                DownloadFile(artifactUri, setupPath);
            }
            catch (Exception ex)
            {
                ShellLog.Write("auto-update: descarga FALLÓ (" + ex.Message + ")");
                TryDeleteDir(stagedDir);
                return; // intento fallido, se reintenta en el próximo arranque
            }

            // The hash is checked only after the full download. A mismatching file is removed
            // together with its folder.
            if (!Sha256Verifier.Matches(setupPath, manifest.Sha256))
            {
                ShellLog.Write("auto-update: SHA-256 NO COINCIDE — instalador descartado, no se ejecuta");
                TryDeleteDir(stagedDir);
                return;
            }

            ShellLog.Write("auto-update: SHA-256 verificado, instalando " + manifest.Version + " en silencio");

            // Desde aquí el formulario toma el control del lanzamiento
            // (persistencia del marcador + teardown) en su hilo.
            try
            {
                // BeginInvoke runs the rest on the UI thread. It throws when the window handle is
                // gone, which the outer catch handles.
                owner.BeginInvoke(new Action(() =>
                {
                    // Marcador ANTES del lanzamiento: no es opcional. Sin él,
                    // un instalador que falle en silencio dejaría este mismo
                    // shell, que al reiniciar detectaría la misma versión y
                    // volvería a lanzar el mismo instalador. Si el marcador
                    // no se persiste, NO se instala.
                    config.LastUpdateAttempt =
                        UpdatePolicy.NextAttemptMarker(manifest.Version, config.LastUpdateAttempt);
                    // The marker must be on disk before launch. A failed save returns without
                    // starting the installer.
                    try
                    {
                        config.Save(configPath);
                    }
                    catch (Exception ex)
                    {
                        ShellLog.Write("auto-update: no se pudo registrar el intento (" + ex.Message +
                                       ") — instalación ABORTADA para no entrar en bucle");
                        return;
                    }

                    try
                    {
                        // Lanza el instalador en silencio (/S) y cierra la
                        // instancia vieja.
                        Process.Start(setupPath, "/S");
                        // The installer runs as a separate process. This copy exits right away so
                        // its files can be replaced.
                        Application.Exit();
                    }
                    catch (Exception ex)
                    {
                        // At this point the attempt marker is already saved.
                        ShellLog.Write("auto-update: no se pudo lanzar el instalador (" + ex.Message + ")");
                    }
                }));
            }
            catch (Exception ex)
            {
                ShellLog.Write("auto-update: la ventana se cerró antes de instalar (" + ex.Message + ")");
            }
        }

        private static string FetchText(Uri uri)
        {
            var request = WebRequest.Create(uri);
            // 10 s for the small manifest.
            request.Timeout = 10000;
            DisableRedirects(request);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                ThrowIfRedirect(response);
                return reader.ReadToEnd();
            }
        }

        private static void DownloadFile(Uri uri, string destination)
        {
            var request = WebRequest.Create(uri);
            // 120 s covers getting the response. Reading the body is bounded by the size cap
            // below.
            request.Timeout = 120000;
            DisableRedirects(request);
            using (var response = request.GetResponse())
            using (var input = ThrowIfRedirect(response))
            using (var file = File.Create(destination))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    copied += read;
                    // The count is checked before writing, so the file never holds more than
                    // MaxDownloadBytes.
                    if (copied > MaxDownloadBytes)
                        throw new InvalidOperationException("el instalador excede el máximo esperado");
                    file.Write(buffer, 0, read);
                }
            }
        }

        private static void DisableRedirects(WebRequest request)
        {
            var http = request as HttpWebRequest;
            if (http != null)
            {
                // Only HTTP requests have a redirect setting. Other WebRequest types are left as
                // they are.
                http.AllowAutoRedirect = false;
            }
        }

        /// <summary>
        /// Defensa en profundidad: con AllowAutoRedirect=false la respuesta
        /// 3xx no se sigue, y su cuerpo tampoco se consume.
        /// </summary>
        private static Stream ThrowIfRedirect(WebResponse response)
        {
            var http = response as HttpWebResponse;
            // Any 3xx status is refused before the body is read.
            if (http != null && (int)http.StatusCode >= 300 && (int)http.StatusCode < 400)
                throw new InvalidOperationException(
                    "el servidor respondió redirect " + (int)http.StatusCode + " y no se sigue");
            return response.GetResponseStream();
        }

        private static void TryDeleteDir(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
                // limpieza best-effort de staging temporal
            }
        }
    }
}
