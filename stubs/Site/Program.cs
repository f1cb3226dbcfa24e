// Stand-in for the site that the shell shows: an HTTP server on 127.0.0.1 (port 5080 unless the
// first argument says otherwise) with the home page and its "Ingresar con Google" link, the
// pairing API of the desktop sign-in (start, authorize page, claim) and /shell-files/ served from
// the folder given as second argument. Pairings and tokens are random; claim checks S256 for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace PressF8.Site
{
    public class SiteServer
    {
        private const string HomePage =
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>PressF8</title></head><body>" +
            "<h1>PressF8</h1><p>Sitio stand-in del shell de escritorio.</p>" +
            "<p><a href=\"https://accounts.google.com/o/oauth2/v2/auth\">Ingresar con Google</a></p>" +
            "</body></html>";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _filesDir;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Dictionary<string, Pairing> _pairings = new Dictionary<string, Pairing>();

        public SiteServer(int port, string filesDir)
        {
            _filesDir = filesDir;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string files = Path.GetFullPath(args.Length > 1 ? args[1] : "shell-files");
            new SiteServer(port, files).Start();
            Console.WriteLine("sitio stand-in en http://localhost:" + port + "/ (shell-files: " + files + ")");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    try
                    {
                        Handle(context.Request, context.Response);
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            bool post = request.HttpMethod == "POST";
            if (path == "/")
                Reply(response, 200, "text/html", HomePage);
            else if (path == "/shell/session/start" && post)
                StartPairing(request, response);
            else if (path == "/shell/authorize")
                Authorize(request, response, post);
            else if (path == "/shell/session/claim" && post)
                Claim(request, response);
            else if (path.StartsWith("/shell-files/"))
                SendFile(Uri.UnescapeDataString(path.Substring("/shell-files/".Length)), response);
            else
                Reply(response, 404, "text/plain", "no existe");
        }

        private void StartPairing(HttpListenerRequest request, HttpListenerResponse response)
        {
            string challenge = Field(ReadJson(request), "code_challenge");
            if (challenge == null)
            {
                Reply(response, 400, "text/plain", "falta code_challenge");
                return;
            }
            string id = RandomText(24);
            _pairings[id] = new Pairing { Challenge = challenge };
            ReplyJson(response, 200, new Dictionary<string, object> { { "pairing", id } });
        }

        /// <summary>The stand-in for signing in with Google: the person confirms with an e-mail.</summary>
        private void Authorize(HttpListenerRequest request, HttpListenerResponse response, bool post)
        {
            Pairing pairing;
            string id = request.QueryString["pairing"];
            if (id == null || !_pairings.TryGetValue(id, out pairing))
            {
                Reply(response, 404, "text/plain", "emparejamiento desconocido");
                return;
            }
            if (!post)
            {
                Reply(response, 200, "text/html",
                    "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Autorizar ingreso</title></head><body>" +
                    "<h1>Ingresar con Google (stand-in)</h1><form method=\"post\">" +
                    "<p>Correo: <input name=\"email\" type=\"email\" required></p>" +
                    "<p>Rol: <select name=\"role\"><option>usuario</option><option>admin</option></select></p>" +
                    "<button>Autorizar el escritorio</button></form></body></html>");
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            if (string.IsNullOrEmpty(form["email"]) || string.IsNullOrEmpty(form["role"]))
            {
                Reply(response, 400, "text/plain", "faltan email y role");
                return;
            }
            pairing.Email = form["email"];
            pairing.Role = form["role"];
            Reply(response, 200, "text/html", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Listo</title></head>" +
                "<body><p>Ingreso autorizado para " + HttpUtility.HtmlEncode(pairing.Email) +
                ". Vuelve a la app de escritorio.</p></body></html>");
        }

        private void Claim(HttpListenerRequest request, HttpListenerResponse response)
        {
            var fields = ReadJson(request);
            string id = Field(fields, "pairing");
            string verifier = Field(fields, "code_verifier");
            Pairing pairing;
            if (id == null || verifier == null)
                Reply(response, 400, "text/plain", "faltan pairing y code_verifier");
            else if (!_pairings.TryGetValue(id, out pairing))
                Reply(response, 404, "text/plain", "emparejamiento desconocido o ya usado");
            else if (pairing.Email == null)
                Reply(response, 202, "text/plain", "pendiente");
            else if (S256(verifier) != pairing.Challenge)
                Reply(response, 403, "text/plain", "code_verifier no coincide");
            else
            {
                _pairings.Remove(id);
                ReplyJson(response, 200, new Dictionary<string, object>
                {
                    { "access_token", RandomText(32) },
                    { "role", pairing.Role },
                });
            }
        }

        private void SendFile(string name, HttpListenerResponse response)
        {
            string file = Path.Combine(_filesDir, name);
            if (name.Length == 0 || Path.GetFileName(name) != name || !File.Exists(file))
            {
                Reply(response, 404, "text/plain", "no existe");
                return;
            }
            Send(response, 200, "application/octet-stream", File.ReadAllBytes(file));
        }

        private Dictionary<string, object> ReadJson(HttpListenerRequest request)
        {
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    return _json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Field(Dictionary<string, object> fields, string name)
        {
            object value;
            return fields != null && fields.TryGetValue(name, out value) ? value as string : null;
        }

        private static string S256(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        private static string RandomText(int bytes)
        {
            var data = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(data);
            return Base64Url(data);
        }

        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private void ReplyJson(HttpListenerResponse response, int status, object value)
        {
            Reply(response, status, "application/json", _json.Serialize(value));
        }

        private static void Reply(HttpListenerResponse response, int status, string type, string text)
        {
            Send(response, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        private static void Send(HttpListenerResponse response, int status, string type, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private class Pairing
        {
            public string Challenge;
            public string Email;
            public string Role;
        }
    }
}
