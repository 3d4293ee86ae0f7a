using System;
using System.IO;
using System.Windows.Forms;

namespace OtcLauncher
{
    internal static class Program
    {
        /// <summary>
        /// The game folder is the launcher's own folder, and launcher.ini lies beside the exe.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            string root = Path.GetDirectoryName(Application.ExecutablePath);
            string ini = Path.Combine(root, "launcher.ini");
            Config cfg = Config.Load(ini);
            Application.Run(new MainForm(cfg, root, ini));
        }
    }
}
