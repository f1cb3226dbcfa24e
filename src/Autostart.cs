using System;
using Microsoft.Win32;

namespace PressF8.Shell
{
    /// <summary>
    /// Inicio con Windows vía Run de HKCU (sin elevación).
    ///
    /// El valor Run ES la fuente de verdad: la casilla se lee de aquí
    /// al arrancar y se escribe aquí al cambiar.
    /// </summary>
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "PressF8";

        /// <summary>¿Está habilitado el valor Run apuntando a ESTE exe?</summary>
        public static bool IsEnabled(string exePath)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // A missing key or a non-string value counts as disabled.
                    var value = key == null ? null : key.GetValue(ValueName) as string;
                    // Quotes are stripped because Set stores the path quoted. The comparison
                    // ignores case because Windows paths do.
                    return value != null &&
                           value.Trim('"').Equals(exePath, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                // Any read failure shows the checkbox as off.
                return false;
            }
        }

        /// <summary>
        /// Habilita o deshabilita el inicio con Windows. Devuelve si la
        /// escritura del registro salió bien. Loguea en diagnóstico del shell.
        /// </summary>
        public static bool Set(bool enabled, string exePath)
        {
            try
            {
                // CreateSubKey opens the key, or creates it when it is missing.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (enabled)
                        key.SetValue(ValueName, "\"" + exePath + "\"");
                    else if (key.GetValue(ValueName) != null)
                        key.DeleteValue(ValueName);
                }
                ShellLog.Write("iniciar con Windows: " + (enabled ? "activado" : "desactivado"));
                return true;
            }
            catch (Exception ex)
            {
                ShellLog.Write("iniciar con Windows FALLÓ: " + ex.Message);
                return false;
            }
        }
    }
}
