/*
 * Start-up: sweeps up an old self-update copy, finds the game folder and opens the main window.
 */
using System;
using System.Windows.Forms;

namespace Dow4ModManager
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Updater.CleanOld();
            Application.EnableVisualStyles();
            // SelfUpdate restarts us with the game folder as the one argument
            string game = args.Length > 0 ? args[0] : null;
            if (game == null)
                using (var d = new FolderBrowserDialog { Description = "Choose the game folder" })
                {
                    if (d.ShowDialog() != DialogResult.OK) return;
                    game = d.SelectedPath;
                }
            Application.Run(new MainForm(new Mods(game)));
        }
    }
}
