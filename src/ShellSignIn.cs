/*
 * Runs a sign-in in which the system browser does the authorization and the resulting session is
 * then injected into the embedded page by script. Comenzar creates a verifier and its challenge,
 * posts the challenge to open a pairing, opens the authorize URL, then awaits Sondear, which posts
 * the pairing and verifier until a session arrives or polling stops. Both requests go through the
 * blocking Post, run on the thread pool by Task.Run, and Leer turns every HTTP reply, error
 * replies included, into a Respuesta. The owner's callbacks carry title notices and script
 * execution back to the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using PressF8.Core;

namespace PressF8.Shell
{
    /// <summary>
    /// Ingreso con Google autorizado desde el escritorio, SIN el WebView
    /// embebido.
    ///
    /// Flujo:
    /// 1. POST /shell/session/start { code_challenge } → { pairing }
    /// 2. Abrir el navegador del sistema en la página de autorización
    ///    del emparejamiento.
    /// 3. Sondear /shell/session/claim (≤ 300 s, cada 2 s) hasta recibir
    ///    la sesión y ejecutar en la página el script que la calza.
    /// </summary>
    internal class ShellSignIn
    {
        /// <summary>
        /// Together with MaxSeconds this gives 300 / 2 = 150 claim attempts in Sondear.
        /// </summary>
        private const int PollSeconds = 2;
        private const int MaxSeconds = 300;
        /// <summary>
        /// Used for both the connect/response timeout and the stream read/write timeout of each
        /// POST.
        /// </summary>
        private const int TimeoutMs = 15000;

        private readonly ShellConfig _config;
        /// <summary>
        /// Runs a script in the site page; the caller passes a function that returns a completed
        /// task when the WebView is not ready yet.
        /// </summary>
        private readonly Func<string, Task> _ejecutarEnLaPagina;
        /// <summary>
        /// Shows a notice to the user; null clears it.
        /// </summary>
        private readonly Action<string> _aviso;

        /// <summary>Un ingreso a la vez (un clic ignorado mientras corre el sondeo).</summary>
        private bool _enCurso;

        public ShellSignIn(ShellConfig config, Func<string, Task> ejecutarEnLaPagina, Action<string> aviso)
        {
            _config = config;
            _ejecutarEnLaPagina = ejecutarEnLaPagina;
            _aviso = aviso;
        }

        /// <summary>
        /// Arranca el ingreso. Devuelve false si no se pudo abrir el
        /// emparejamiento o el navegador del sistema.
        /// </summary>
        public async Task<bool> Comenzar()
        {
            // The check and the set both happen before the first await, so a second call from the
            // same thread sees the flag already raised.
            if (_enCurso)
            {
                _aviso("Ya hay un ingreso en curso: termínalo en el navegador.");
                // True means the click was handled, so the caller does not fall back to opening
                // the site in the external browser.
                return true;
            }
            _enCurso = true;
            try
            {
                string verifier = ShellSessionFlow.NewVerifier();
                string reto = ShellSessionFlow.Challenge(verifier);

                // Post blocks on network I/O, so it runs on the thread pool to keep the calling
                // thread free.
                Respuesta inicio = await Task.Run(() =>
                    Post("/shell/session/start", "{\"code_challenge\":\"" + reto + "\"}"));

                // A non-2xx reply, including status 0 for no connectivity, skips parsing and ends
                // with false.
                ShellPairing pairing = inicio.Ok ? ShellPairing.Parse(inicio.Body) : null;
                if (pairing == null || !pairing.IsValid())
                {
                    ShellLog.Write("ingreso con Google: el servidor no abrió emparejamiento (" +
                                   inicio.Status + ")");
                    return false;
                }

                string url = ShellSessionFlow.AuthorizeUrl(_config.SiteUrl, pairing.Pairing);
                try
                {
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    ShellLog.Write("ingreso con Google: no se pudo abrir el navegador: " + ex.Message);
                    return false;
                }
                ShellLog.Write("ingreso con Google: esperando autorización en el navegador");
                _aviso("Autoriza el ingreso en el navegador que se abrió.");

                ShellSession session = await Sondear(pairing.Pairing, verifier);
                if (session == null)
                {
                    _aviso("No se completó el ingreso. Vuelve a intentarlo.");
                    // Returns true because the failure was already shown to the user, so no
                    // fallback is wanted.
                    return true;
                }

                // Calzar el inicio de sesión dentro del sitio.
                string script = ShellSessionFlow.SessionScript(session.AccessToken, _config.SiteUrl);
                if (script == null)
                {
                    ShellLog.Write("ingreso con Google: el servidor devolvió un token con forma inesperada");
                    _aviso("Respuesta inesperada del servidor. No se inició sesión.");
                    return true;
                }
                await _ejecutarEnLaPagina(script);
                ShellLog.Write("ingreso con Google OK (rol " + (session.Role ?? "?") + ")");
                _aviso(null);
                return true;
            }
            catch (Exception ex)
            {
                ShellLog.Write("ingreso con Google FALLÓ: " + ex.Message);
                // Any unexpected exception counts as a failed start, so the caller opens the site
                // externally.
                return false;
            }
            finally
            {
                // Cleared on every exit path, so a later click can start a new sign-in.
                _enCurso = false;
            }
        }

        private async Task<ShellSession> Sondear(string pairing, string verifier)
        {
            string cuerpo = "{\"pairing\":\"" + pairing + "\",\"code_verifier\":\"" + verifier + "\"}";
            // Each attempt waits PollSeconds plus up to TimeoutMs of request time, so the total wait
            // can run past MaxSeconds.
            int intentos = MaxSeconds / PollSeconds;

            for (int i = 0; i < intentos; i++)
            {
                // The delay comes first, so the first claim is sent about 2 s after the browser
                // opens.
                await Task.Delay(PollSeconds * 1000);
                Respuesta r = await Task.Run(() => Post("/shell/session/claim", cuerpo));
                // 202 is a 2xx code and would pass Ok, so it must be checked before Ok to keep
                // polling.
                if (r.Status == 202)
                    continue; // pending

                // Any other non-2xx status, or 0 when there is no response at all, stops polling
                // at once rather than retrying.
                if (!r.Ok)
                {
                    ShellLog.Write("ingreso con Google: sondeo rechazado (" + r.Status + ")");
                    return null;
                }
                ShellSession session = ShellSession.Parse(r.Body);
                return session != null && session.IsValid() ? session : null;
            }
            ShellLog.Write("ingreso con Google: se agotó la espera sin autorización");
            return null;
        }

        private Respuesta Post(string ruta, string json)
        {
            // TrimEnd avoids a double slash when SiteUrl ends in '/', since each route begins with
            // '/'.
            var request = (HttpWebRequest)WebRequest.Create(_config.SiteUrl.TrimEnd('/') + ruta);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.AllowAutoRedirect = false; // nunca seguir redirect a otro host

            byte[] bytes = Encoding.UTF8.GetBytes(json);
            request.ContentLength = bytes.Length;

            try
            {
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                    return Leer(response);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                    return new Respuesta { Status = 0, Body = null }; // sin conectividad
                // The error response is read the same way as a success, so callers get its status
                // and body instead of an exception.
                using (response)
                    return Leer(response); // HTTP no-2xx: el cuerpo trae el error
            }
        }

        private static Respuesta Leer(HttpWebResponse respuesta)
        {
            using (var reader = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
                return new Respuesta { Status = (int)respuesta.StatusCode, Body = reader.ReadToEnd() };
        }

        private struct Respuesta
        {
            public int Status;
            public string Body;
            public bool Ok { get { return Status >= 200 && Status < 300; } }
        }
    }
}
