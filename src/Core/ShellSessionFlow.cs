using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace PressF8.Core
{
    /// <summary>
    /// Piezas del ingreso con Google por emparejamiento: PKCE (RFC 7636,
    /// S256), la página de autorización del sitio y el script que calza la
    /// sesión en la página.
    /// </summary>
    public static class ShellSessionFlow
    {
        private const string GoogleSignInHost = "accounts.google.com";

        // Base64url or JWT characters only: nothing that can close the script's string.
        private static readonly Regex TokenShape = new Regex(@"^[A-Za-z0-9._~-]{1,4096}\z");

        public static bool IsGoogleSignIn(string uri)
        {
            Uri parsed;
            return Uri.TryCreate(uri, UriKind.Absolute, out parsed) &&
                   string.Equals(parsed.Host, GoogleSignInHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>32 bytes aleatorios en base64url: 43 caracteres.</summary>
        public static string NewVerifier()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Base64Url(bytes);
        }

        public static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        public static string AuthorizeUrl(string siteUrl, string pairing)
        {
            return siteUrl.TrimEnd('/') + "/shell/authorize?pairing=" + Uri.EscapeDataString(pairing);
        }

        /// <summary>
        /// Guarda el token en la página y vuelve a cargar el sitio; null si el
        /// token tiene una forma inesperada.
        /// </summary>
        public static string SessionScript(string accessToken, string siteUrl)
        {
            if (accessToken == null || !TokenShape.IsMatch(accessToken))
                return null;
            return "localStorage.setItem('access_token', '" + accessToken + "');" +
                   "location.replace(" + HttpUtility.JavaScriptStringEncode(siteUrl, true) + ");";
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
