/*
 * The game's mod folders. The mod loader loads every DLL below Plugins, so a viewer DLL that is
 * switched off is kept in Store, the manager's own folder, which also holds versions.txt.
 */
using System.IO;
using System.Linq;

namespace Dow4ModManager
{
    internal class Mods
    {
        public readonly string Game, Plugins, Store;
        Viewer viewer;

        public Mods(string game)
        {
            Game = game;
            Plugins = Path.Combine(game, "BepInEx", "plugins");
            Store = Path.Combine(game, "Dow4ModManager");
            // the choice is wherever the DLLs are
            viewer = InPlugins("Dow4Replays") ? Viewer.Replays : InPlugins("Dow4Observer") ? Viewer.Observer : Viewer.Off;
        }

        public bool LoaderInstalled => File.Exists(Path.Combine(Game, "BepInEx", "core", "BepInEx.dll"));

        public bool AnyInstalled => LoaderInstalled || new[] { "Dow4Replays", "Dow4Observer", "Dow4Balance" }.Any(Available);

        public bool Available(string name) => File.Exists(Path.Combine(Store, name + ".dll")) || InPlugins(name);

        bool InPlugins(string name) => File.Exists(Path.Combine(Plugins, name + ".dll"));

        public Viewer Viewer
        {
            get { return viewer; }
            set { viewer = value; RefreshEnabled(); }
        }

        /// <summary>Puts the viewer DLLs where the current choice says.</summary>
        public void RefreshEnabled()
        {
            Place("Dow4Replays", viewer == Viewer.Replays);
            Place("Dow4Observer", viewer == Viewer.Observer);
        }

        void Place(string name, bool on)
        {
            string plugin = Path.Combine(Plugins, name + ".dll"), stored = Path.Combine(Store, name + ".dll");
            // A copy in Plugins is the newest, since packages unpack there; it replaces the stored one.
            if (File.Exists(plugin))
            {
                if (File.Exists(stored)) File.Delete(stored);
                if (on) return;
                Directory.CreateDirectory(Store);
                File.Move(plugin, stored);
            }
            else if (on && File.Exists(stored))
            {
                Directory.CreateDirectory(Plugins);
                File.Move(stored, plugin);
            }
        }
    }
}
