/*
 * Keeps the shell's settings as key=value lines. Load starts from the defaults and overrides them
 * with each recognized key, and Save writes them back in a fixed order. Unknown keys and malformed
 * lines are dropped, so loading and then saving loses them. The geometry keys are written only
 * once X or Y has been assigned. update_base_url is written only when it was set, so UpdateBaseUrl
 * otherwise keeps following SiteUrl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PressF8.Core
{
    /// <summary>
    /// Configuración local del shell: líneas clave=valor en shell.ini.
    /// Un archivo ausente deja los valores por defecto.
    /// </summary>
    public class ShellConfig
    {
        private string _updateBaseUrl;
        private int _x;
        private int _y;

        /// <summary>site_url; por defecto el puerto del stand-in del sitio.</summary>
        public string SiteUrl { get; private set; } = "http://localhost:5080/";

        /// <summary>update_base_url; si falta, el mismo site_url.</summary>
        public string UpdateBaseUrl
        {
            // An empty value counts as unset too, so a line "update_base_url=" makes this return
            // SiteUrl.
            get { return string.IsNullOrEmpty(_updateBaseUrl) ? SiteUrl : _updateBaseUrl; }
        }

        /// <summary>update_allow_insecure: acepta http y otro host para el update.</summary>
        public bool UpdateAllowInsecure { get; private set; }

        public bool AlwaysOnTop { get; set; }

        public int X
        {
            get { return _x; }
            // Assigning X or Y, even to 0, marks the geometry as present. Assigning only W or H
            // does not, and Save then writes none of the five geometry keys.
            set { _x = value; HasGeometry = true; }
        }

        public int Y
        {
            get { return _y; }
            set { _y = value; HasGeometry = true; }
        }

        public int W { get; set; }

        public int H { get; set; }

        public bool Maximized { get; set; }

        /// <summary>Hay una posición guardada.</summary>
        public bool HasGeometry { get; private set; }

        /// <summary>Marcador de UpdatePolicy.NextAttemptMarker.</summary>
        public string LastUpdateAttempt { get; set; }

        public static ShellConfig Load(string path)
        {
            var config = new ShellConfig();
            if (!File.Exists(path))
                return config;

            foreach (var line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                string value = line.Substring(eq + 1).Trim();
                // Keys match exactly and case-sensitively after trimming. Unknown keys are
                // ignored, and a repeated key leaves its last value.
                switch (line.Substring(0, eq).Trim())
                {
                    case "site_url": config.SiteUrl = value; break;
                    case "update_base_url": config._updateBaseUrl = value; break;
                    case "update_allow_insecure": config.UpdateAllowInsecure = IsTrue(value); break;
                    case "always_on_top": config.AlwaysOnTop = IsTrue(value); break;
                    // A present x or y line sets HasGeometry even when its number fails to parse
                    // and becomes 0.
                    case "x": config.X = ToInt(value); break;
                    case "y": config.Y = ToInt(value); break;
                    case "w": config.W = ToInt(value); break;
                    case "h": config.H = ToInt(value); break;
                    case "maximized": config.Maximized = IsTrue(value); break;
                    case "last_update_attempt": config.LastUpdateAttempt = value; break;
                }
            }
            return config;
        }

        /// <summary>Escribe shell.ini; lanza si no puede (los llamadores lo capturan).</summary>
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string> { "site_url=" + SiteUrl };
            if (!string.IsNullOrEmpty(_updateBaseUrl))
                lines.Add("update_base_url=" + _updateBaseUrl);
            // Both flags are always written as true or false, so a saved file states them even at
            // their defaults.
            lines.Add("update_allow_insecure=" + ToText(UpdateAllowInsecure));
            lines.Add("always_on_top=" + ToText(AlwaysOnTop));
            if (HasGeometry)
            {
                lines.Add("x=" + X.ToString(CultureInfo.InvariantCulture));
                lines.Add("y=" + Y.ToString(CultureInfo.InvariantCulture));
                lines.Add("w=" + W.ToString(CultureInfo.InvariantCulture));
                lines.Add("h=" + H.ToString(CultureInfo.InvariantCulture));
                lines.Add("maximized=" + ToText(Maximized));
            }
            if (!string.IsNullOrEmpty(LastUpdateAttempt))
                lines.Add("last_update_attempt=" + LastUpdateAttempt);
            File.WriteAllLines(path, lines);
        }

        private static bool IsTrue(string value)
        {
            // Only "true" in any letter case counts; "1", "yes" or an empty value reads as false.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string ToText(bool value)
        {
            return value ? "true" : "false";
        }

        private static int ToInt(string value)
        {
            int number;
            // Parsing uses the invariant culture and allows a sign and surrounding spaces, so "
            // -40 " gives -40. "1,200", "12.5" or an empty value gives 0.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }
}
