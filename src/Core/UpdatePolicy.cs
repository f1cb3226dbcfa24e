using System;
using System.Globalization;

namespace PressF8.Core
{
    /// <summary>
    /// Decide si se instala la versión del manifest. El marcador del último
    /// intento ("versión|siguiente intento desde (UTC)|intentos") frena un
    /// instalador que falló en silencio: cada intento repetido a la misma
    /// versión espera un día más.
    /// </summary>
    public static class UpdatePolicy
    {
        public static bool ShouldInstall(string manifestVersion, string currentVersion, string lastAttempt, out string verdict)
        {
            Version offered, current;
            if (!Version.TryParse(manifestVersion, out offered) || !Version.TryParse(currentVersion, out current))
            {
                verdict = "versión ilegible (servidor " + manifestVersion + ", actual " + currentVersion + ") — se ignora";
                return false;
            }
            if (offered <= current)
            {
                verdict = "al día (actual " + currentVersion + ", servidor " + manifestVersion + ")";
                return false;
            }

            DateTime next;
            int attempts;
            if (ReadMarker(lastAttempt, manifestVersion, out next, out attempts) && DateTime.UtcNow < next)
            {
                verdict = "la versión " + manifestVersion + " ya se intentó instalar (intento " + attempts +
                          "); siguiente intento desde " + next.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                return false;
            }
            verdict = "versión nueva " + manifestVersion + " (actual " + currentVersion + ")";
            return true;
        }

        public static string NextAttemptMarker(string version, string previous)
        {
            DateTime next;
            int attempts;
            if (!ReadMarker(previous, version, out next, out attempts))
                attempts = 0;
            attempts++;
            next = DateTime.UtcNow.AddDays(attempts);
            return version + "|" + next.ToString("o", CultureInfo.InvariantCulture) + "|" + attempts;
        }

        /// <summary>Lee un marcador de esta misma versión; false si es de otra o ilegible.</summary>
        private static bool ReadMarker(string marker, string version, out DateTime next, out int attempts)
        {
            next = DateTime.MinValue;
            attempts = 0;
            var parts = (marker ?? "").Split('|');
            return parts.Length == 3 && parts[0] == version &&
                   DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out next) &&
                   int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out attempts);
        }
    }
}
