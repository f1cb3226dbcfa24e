using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PressF8.Core;

namespace PressF8.Shell
{
    /// <summary>
    /// Punto de entrada del shell de escritorio PressF8 Escritorio.
    ///
    /// Muestra el sitio web como la app de escritorio: ventana
    /// WinForms + WebView2. Un solo proceso, una sola ventana, nada de
    /// consola y nada de tray.
    ///
    /// Instancia única: si el proceso ya corre, trae su ventana al
    /// frente en lugar de abrir otra (un Mutex con nombre).
    ///
    /// Auto-update corre en segundo plano al arrancar.
    /// </summary>
    public static class Program
    {
        /// <summary>Versión de este shell, tomada del ensamblado MSBuild.</summary>
        public static readonly string AppVersion = TrimVersion(
            FileVersionInfo.GetVersionInfo(Application.ExecutablePath).ProductVersion);

        /// <summary>Configuración local fija bajo %LOCALAPPDATA%\PressF8\.</summary>
        public static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PressF8",
            "shell.ini");

        // user32: ShowWindow/SetForegroundWindow traen la ventana existente.
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [STAThread]
        public static void Main(string[] args)
        {
            // Autostart: acción de recurso con exit code 0/1. Toca solo
            // HKCU (no requiere elevación) y sale sin abrir la ventana.
            if (args.Length == 2 && args[0] == "--autostart")
            {
                // Any second argument other than "on" disables autostart. The exit code is 0 when
                // the registry write succeeded and 1 when it failed.
                bool done = Autostart.Set(args[1] == "on", Application.ExecutablePath);
                Environment.Exit(done ? 0 : 1);
                return;
            }

            bool createdNew;
            // The mutex is created already owned and held for the whole Application.Run, so a
            // second copy sees createdNew false until this process exits.
            using (var mutex = new Mutex(true, "PressF8EscritorioShell", out createdNew))
            {
                if (!createdNew)
                {
                    // Ya hay una instancia viva: traerla al frente y salir.
                    var current = Process.GetCurrentProcess();
                    // The existing copy is found by process name "PressF8". The current process is
                    // skipped because it has the same name.
                    foreach (var p in Process.GetProcessesByName("PressF8"))
                    {
                        if (p.Id == current.Id) continue;
                        // A process whose window does not exist yet has a zero handle and cannot
                        // be brought forward, so it is skipped.
                        if (p.MainWindowHandle != IntPtr.Zero)
                        {
                            ShowWindow(p.MainWindowHandle, SW_RESTORE);
                            SetForegroundWindow(p.MainWindowHandle);
                            return;
                        }
                    }
                    // This copy exits silently rather than opening a second window, even when no
                    // window could be activated.
                    return; // instancia viva pero sin ventana: no duplicar
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Config is loaded before the form is built because the constructor reads
                // AlwaysOnTop and the geometry from it.
                var config = ShellConfig.Load(ConfigPath);
                ShellLog.Write("inicio del shell (sitio " + config.SiteUrl + ")");
                Application.Run(new MainForm(config));
            }
        }

        /// <summary>
        /// "0.1.0+7" -> "0.1.0". System.Version no acepta "+7"
        /// y rechazaría el campo entero. El número de build no entra
        /// al criterio de update.
        /// </summary>
        private static string TrimVersion(string version)
        {
            // A null or empty version becomes "0.0.0".
            if (string.IsNullOrEmpty(version)) return "0.0.0";
            int plus = version.IndexOf('+');
            // plus > 0 leaves a string that starts with '+' untouched.
            if (plus > 0) version = version.Substring(0, plus);
            var parts = version.Split('.');
            return parts.Length >= 3 ? parts[0] + "." + parts[1] + "." + parts[2] : version;
        }
    }
}
