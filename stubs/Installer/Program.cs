// Stand-in for the product's installer: it installs nothing. It appends one line with its
// arguments to instalador-stand-in.log in the shell's data folder (LocalApplicationData/PressF8),
// so that a person or a test can see that the shell ran it and with /S.
using System;
using System.IO;

namespace PressF8.Installer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PressF8");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "instalador-stand-in.log"),
                string.Format("{0:yyyy-MM-dd HH:mm:ss}  instalador ejecutado: {1}\r\n", DateTime.Now, string.Join(" ", args)));
        }
    }
}
