/*
 * Tests through Updater and Mods as the program joins them. The packages are zips made here and
 * served from one folder through a file:// DOW4_PKG_URL, which Updater reads once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace Dow4ModManager.Tests
{
    /// <summary>
    /// Runs Updater and Mods against real temporary folders instead of fakes. Publish builds a zip
    /// in the shared package folder and returns its list line, Offer writes those lines as
    /// manifest.txt and fetches them, and Install passes Needed's choice to Updater.Install. Most
    /// tests make their own game folder with NewFolder, and they check the result on disk or
    /// through a freshly built Mods. The static constructor runs before the first test, so the
    /// package URL is set before Updater first reads it.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Every Publish writes its zip here and every Offer rewrites manifest.txt here, so all
        /// tests share this one package folder.
        /// </summary>
        static readonly string Pkg = NewFolder();

        static UpdaterTests()
        {
            Environment.SetEnvironmentVariable("DOW4_PKG_URL", new Uri(Pkg + "/").AbsoluteUri);
        }

        static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a folder of its
            // own.
            string d = Path.Combine(Path.GetTempPath(), "dow4test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Zips path/content pairs into the package folder and returns the package's list line.
        static string Publish(string id, string version, params string[] files)
        {
            // The random suffix means republishing an id with new content yields a new file name,
            // never overwriting a zip listed earlier.
            string name = id + "-" + Guid.NewGuid().ToString("N") + ".zip", zip = Path.Combine(Pkg, name);
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                for (int i = 0; i < files.Length; i += 2)
                    using (var w = new StreamWriter(z.CreateEntry(files[i]).Open())) w.Write(files[i + 1]);
            string sha;
            // BitConverter gives uppercase hex with dashes, e.g. "AB-CD-..."; removing the dashes
            // leaves "ABCD...", which the fetch test expects to come back lowercased.
            using (var s = SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
            // The line is id|version|file|sha256|size, the five-field shape the fetch test treats
            // as valid.
            return string.Join("|", id, version, name, sha, new FileInfo(zip).Length);
        }

        static Task<Manifest> Offer(params string[] lines)
        {
            // Each call replaces the whole list, so the fetched manifest holds only these lines.
            File.WriteAllLines(Path.Combine(Pkg, "manifest.txt"), lines);
            return Updater.Fetch();
        }

        /// <summary>
        /// Progress is ignored here; it installs exactly the packages Needed picks.
        /// </summary>
        static Task Install(Mods mods, Manifest m) => Updater.Install(mods, Updater.Needed(mods, m), (text, percent) => { });

        static string VersionsFile(Mods mods) => Path.Combine(mods.Store, "versions.txt");

        [Fact]
        public async Task FetchKeepsListedPackagesAndHoldsTheManagerApart()
        {
            // A zip with no entries still gives a well-formed line with a real hash and size.
            string loader = Publish("loader", "1.0.0");
            // Only the loader line may survive: the comment, blank, four-field, unknown-id and
            // path lines with "..", "/" or "\" are dropped, while a sixth field is tolerated. Of
            // the two manager lines the later one is kept, despite its trailing "\r".
            var m = await Offer("# comment", "", "replays|1.0.0|four-fields.zip|ab", "other|1.0.0|o.zip|ab|1",
                                "balance|1.0.0|../b.zip|ab|1", "balance|1.0.0|a/b.zip|ab|1", "balance|1.0.0|a\\b.zip|ab|1",
                                "manager|1.0.0|old.exe|ab|1", "manager|99.0|new.exe|ab|2\r", loader + "|extra");
            var p = m.Packages.Single();
            Assert.Equal(loader.Split('|')[3].ToLowerInvariant(), p.Sha256);
            Assert.Equal("new.exe", m.Manager.File);
            Assert.True(Updater.ManagerNewer(m));
            // ManagerNewer compares with the running build's version, so an equal 1.0.0 is not
            // newer.
            m.Manager.Version = "1.0.0";                        // this build is 1.0.0.0
            Assert.False(Updater.ManagerNewer(m));
            // Unknown ids are dropped, so this list has no packages left and is refused as a
            // whole.
            await Assert.ThrowsAsync<InvalidDataException>(() => Offer("manager|99.0|new.exe|ab|2", "other|1|o.zip|ab|1"));
            // A size that is not a number throws instead of the line being skipped.
            await Assert.ThrowsAsync<FormatException>(() => Offer("balance|1.0.0|b.zip|ab|big"));
        }

        [Fact]
        public void InstalledReadsVersionsFileThenDllVersion()
        {
            var mods = new Mods(NewFolder());
            Directory.CreateDirectory(mods.Store);
            Directory.CreateDirectory(mods.Plugins);
            // The asserts show malformed lines are skipped, keys match case-insensitively, and the
            // later loader line, 1.1, wins.
            File.WriteAllLines(VersionsFile(mods), new[] { "junk", "=1", "Loader = 1.0", "loader=1.1", "replays=3.0" });
            // a DLL with a real assembly version, standing in for the mods' own
            var dll = typeof(Assert).Assembly;
            // Balance has no versions line, so its version comes from this DLL as
            // Major.Minor.Build; the Replays DLL in Store is outranked by its recorded 3.0.
            File.Copy(dll.Location, Path.Combine(mods.Plugins, "Dow4Balance.dll"));
            File.Copy(dll.Location, Path.Combine(mods.Store, "Dow4Replays.dll"));
            var v = dll.GetName().Version;
            var have = Updater.Installed(mods);
            Assert.Equal("1.1", have["LOADER"]);
            Assert.Equal("3.0", have["replays"]);
            Assert.Equal(v.Major + "." + v.Minor + "." + v.Build, have["balance"]);
            // Three entries: loader, replays and balance, with no observer key.
            Assert.Equal(3, have.Count);
        }

        [Fact]
        public void NeededPicksMissingAndOlderAndTheLoaderByItsOwnRule()
        {
            var mods = new Mods(NewFolder());
            var m = new Manifest { Packages = { new Package { Id = "loader", Version = "0.9" },
                                                new Package { Id = "replays", Version = "1.2" },
                                                new Package { Id = "balance", Version = "1.3.0" } } };
            Func<IEnumerable<string>> needed = () => Updater.Needed(mods, m).Select(p => p.Id);
            // In an empty game folder every package is needed, in Updater.Ids order.
            Assert.Equal(Updater.Ids, needed());
            // the loader's files without a recorded version: not offered again
            Directory.CreateDirectory(Path.Combine(mods.Game, "BepInEx", "core"));
            // An empty BepInEx.dll is enough for the loader to count as installed. Versions
            // compare by number: 1.2.0 equals 1.2, so replays is not needed, while 1.2.9 is below
            // 1.3.0, so balance is.
            File.WriteAllText(Path.Combine(mods.Game, "BepInEx", "core", "BepInEx.dll"), "");
            Directory.CreateDirectory(mods.Store);
            File.WriteAllLines(VersionsFile(mods), new[] { "replays=1.2.0", "balance=1.2.9" });
            Assert.Equal(new[] { "balance" }, needed());
            // any other recorded loader version, even a newer one
            File.AppendAllLines(VersionsFile(mods), new[] { "loader=1.0" });
            // The recorded 1.0 differs from the offered 0.9, so the loader is needed again, listed
            // before balance.
            Assert.Equal(new[] { "loader", "balance" }, needed());
        }

        [Fact]
        public async Task InstallUnpacksInOrderRecordsVersionsAndTurnsReplaysOnOnce()
        {
            var mods = new Mods(NewFolder());
            // A player's own loader config that the install must not overwrite.
            File.WriteAllText(Path.Combine(mods.Game, "doorstop_config.ini"), "mine");
            var m = await Offer(Publish("balance", "1.0", "BepInEx/plugins/Dow4Balance.dll", "b"),
                                Publish("replays", "1.0", "BepInEx/plugins/Dow4Replays.dll", "r1", "BepInEx/plugins/Dow4Observer.dll", "o1"),
                                Publish("loader", "1.0", "doorstop_config.ini", "theirs", "BepInEx/core/BepInEx.dll", "l"));
            var steps = new List<string>();
            // The lock guards the list in case progress is reported from several threads.
            await Updater.Install(mods, Updater.Needed(mods, m), (text, percent) => { lock (steps) steps.Add(text); });
            // The manifest lists balance, replays, loader, yet the install runs loader, replays,
            // balance.
            Assert.Equal(new[] { "INSTALLING MOD LOADER", "INSTALLING REPLAYS & OBSERVER", "INSTALLING BALANCE MOD" },
                         steps.Where(s => s.StartsWith("INSTALLING")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(mods.Game, "doorstop_config.ini")));
            Assert.True(mods.LoaderInstalled);
            // The asserted lines come out sorted by id, one per installed package.
            Assert.Equal(new[] { "balance=1.0", "loader=1.0", "replays=1.0" }, File.ReadAllLines(VersionsFile(mods)));
            // The first install switches Replays on and parks the Observer DLL in Store.
            Assert.Equal(Viewer.Replays, new Mods(mods.Game).Viewer);
            Assert.True(File.Exists(Path.Combine(mods.Store, "Dow4Observer.dll")));
            // a later install keeps the player's choice, and the fresh DLLs replace the stored ones
            mods.Viewer = Viewer.Observer;
            // The update unpacks both DLLs into Plugins, and the player's Observer choice must
            // still decide where each one ends up.
            await Install(mods, await Offer(Publish("replays", "2.0", "BepInEx/plugins/Dow4Replays.dll", "r2", "BepInEx/plugins/Dow4Observer.dll", "o2")));
            Assert.Equal(Viewer.Observer, new Mods(mods.Game).Viewer);
            Assert.Equal("r2", File.ReadAllText(Path.Combine(mods.Store, "Dow4Replays.dll")));
            Assert.Equal("o2", File.ReadAllText(Path.Combine(mods.Plugins, "Dow4Observer.dll")));
            Assert.False(File.Exists(Path.Combine(mods.Store, "Dow4Observer.dll")));
        }

        [Theory]
        [InlineData(3)]     // the hash
        [InlineData(4)]     // the size
        public async Task InstallRefusesAndDeletesADamagedDownload(int field)
        {
            var mods = new Mods(NewFolder());
            var f = Publish("balance", "1.0", "BepInEx/plugins/Dow4Balance.dll", "b").Split('|');
            // The list keeps a well-formed value for the changed field that does not match the
            // published zip.
            f[field] = field == 3 ? new string('0', 64) : "1";
            var m = await Offer(string.Join("|", f));
            await Assert.ThrowsAsync<InvalidDataException>(() => Install(mods, m));
            // The failed download, kept in temp under its list file name, must be gone.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Dow4ModManager", f[2])));
            // Nothing is unpacked and no version recorded.
            Assert.False(mods.AnyInstalled);
            Assert.Empty(Updater.Installed(mods));
        }

        [Fact]
        public async Task InstallReplacesOurBalanceFileAndKeepsThePlayersOwn()
        {
            var mods = new Mods(NewFolder());
            string bal = Path.Combine(mods.Game, "BepInEx", "balance", "balance.txt");
            Func<string, string, Task> update = async (version, text) =>
                await Install(mods, await Offer(Publish("balance", version, "BepInEx/balance/balance.txt", text)));
            // The first install has no earlier file to protect.
            await update("1", "name Standard\nhp 1\n");
            // unchanged since we installed it: backed up and replaced
            await update("2", "name Tournament\nhp 2\n");
            Assert.Equal("name Tournament\nhp 2\n", File.ReadAllText(bal));
            Assert.Equal("name Standard\nhp 1\n", File.ReadAllText(bal + ".bak"));
            Assert.Null(Updater.BalanceNote);
            // the player's own profile is kept, the shipped one goes beside it
            File.WriteAllText(bal, "name My own\nhp 9\n");
            // A profile with its own name stays in place; the shipped one goes beside it and a
            // note reports it.
            await update("3", "name Tournament\nhp 3\n");
            Assert.Equal("name My own\nhp 9\n", File.ReadAllText(bal));
            Assert.Equal("name Tournament\nhp 3\n", File.ReadAllText(bal + ".new"));
            Assert.NotNull(Updater.BalanceNote);
            // the player's edit of the profile we ship is backed up and replaced
            File.WriteAllText(bal, "name Tournament\nhp 9\n");
            // Edited, but still under the shipped profile's name, so it is backed up and replaced.
            await update("4", "name Tournament\nhp 4\n");
            Assert.Equal("name Tournament\nhp 4\n", File.ReadAllText(bal));
            Assert.Equal("name Tournament\nhp 9\n", File.ReadAllText(bal + ".bak"));
        }

        [Fact]
        public void ViewerChoiceMovesTheDllsAndIsReadBack()
        {
            var mods = new Mods(NewFolder());
            Directory.CreateDirectory(mods.Plugins);
            Directory.CreateDirectory(mods.Store);
            File.WriteAllText(Path.Combine(mods.Plugins, "Dow4Replays.dll"), "r");
            File.WriteAllText(Path.Combine(mods.Store, "Dow4Observer.dll"), "o");
            // A fresh Mods reads the choice from where the DLLs are.
            mods = new Mods(mods.Game);
            Assert.Equal(Viewer.Replays, mods.Viewer);
            // Switching moves Observer into Plugins and Replays out to Store.
            mods.Viewer = Viewer.Observer;
            Assert.Equal("o", File.ReadAllText(Path.Combine(mods.Plugins, "Dow4Observer.dll")));
            Assert.Equal("r", File.ReadAllText(Path.Combine(mods.Store, "Dow4Replays.dll")));
            Assert.Equal(Viewer.Observer, new Mods(mods.Game).Viewer);
            mods.Viewer = Viewer.Off;
            // With Off, both viewer DLLs leave Plugins.
            Assert.Empty(Directory.GetFiles(mods.Plugins));
            Assert.Equal(Viewer.Off, new Mods(mods.Game).Viewer);
        }
    }
}
