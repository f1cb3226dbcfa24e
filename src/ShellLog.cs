using System;
using System.IO;

namespace PressF8.Shell
{
    /// <summary>
    /// Registro de diagnóstico del shell.
    ///
    /// Regla dura de producto: el soporte NO usa consola sino
    /// %LOCALAPPDATA%\PressF8\shell-diagnostico.log, con un tope de tamaño
    /// para no crecer sin fin.
    /// </summary>
    public static class ShellLog
    {
        /// <summary>
        /// The size is checked before each write, so the file can pass the cap by one line.
        /// </summary>
        private const long MaxLogBytes = 200 * 1024;

        public static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PressF8",
            "shell-diagnostico.log");

        public static void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));

                // Rotación simple: si pasó del tope, se reinicia.
                var fi = new FileInfo(LogPath);
                if (fi.Exists && fi.Length > MaxLogBytes)
                {
                    // The file is deleted and restarted with a marker line, so a reader can see
                    // that earlier entries were dropped.
                    fi.Delete();
                    File.AppendAllText(LogPath, "--- registro rotado ---\r\n");
                }

                // Timestamps use local time.
                File.AppendAllText(LogPath,
                    string.Format("{0:yyyy-MM-dd HH:mm:ss}  [{1}] {2}\r\n",
                        DateTime.Now, Program.AppVersion, message));
            }
            catch
            {
                // Diagnóstico best-effort: nunca tumbar la app por el log.
            }
        }
    }
}
