/*
 * Keeps the game's mods in step with an online package list. Fetch downloads and parses the list,
 * Installed reads the recorded versions (with DLL versions as a fallback), and Needed compares the
 * two to pick packages that are missing or outdated. Install then downloads and hash-checks each
 * package in a fixed order, unpacks it into the game folder, and saves the version record after
 * each one. KeepUserBalance decides whether a changed balance.txt is left in place. SelfUpdate
 * swaps the running executable for a newer one, and CleanOld removes the renamed old copy on the
 * next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dow4ModManager
{
    internal static class Updater
    {
        // override with DOW4_PKG_URL while testing
        public static readonly string Base = Environment.GetEnvironmentVariable("DOW4_PKG_URL") ?? "https://updates.example/dow4/pkg/";

        /// <summary>
        /// The order here is also the install order, and manifest entries whose id is not listed
        /// are dropped.
        /// </summary>
        public static readonly string[] Ids = { "loader", "replays", "balance" };   // the manager updates itself

        // set by Extract(): we kept your balance.txt because you've changed it.
        // The mod's own file is saved alongside as balance.txt.new.
        public static string BalanceNote;

        /// <summary>
        /// Unknown ids are returned unchanged, so an unexpected id still shows as something
        /// readable.
        /// </summary>
        public static string NameOf(string id)
        {
            switch (id)
            {
                case "loader": return "Mod loader";
                case "replays": return "Replays & observer";
                case "balance": return "Balance mod";
                case "manager": return "Mod manager";
                default: return id;
            }
        }

        /// <summary>
        /// ManagerNewer compares the manifest's manager version with this.
        /// </summary>
        public static Version Own => typeof(Updater).Assembly.GetName().Version;

        // ---------- fetch + parse ----------

        public static async Task<Manifest> Fetch()
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // The tick count makes each request URL unique, so a cache cannot return an old
                // copy of the list.
                var get = wc.DownloadStringTaskAsync(new Uri(Base + "manifest.txt?t=" + DateTime.UtcNow.Ticks));
                // Races the download against a 12-second delay; if the delay finishes first, the
                // request is treated as timed out.
                var done = await Task.WhenAny(get, Task.Delay(12000));
                if (done != get)
                {
                    // Cancels the pending request before throwing; the using block then disposes
                    // the client.
                    wc.CancelAsync();
                    throw new TimeoutException("No answer from updates.example.");
                }
                return Parse(await get);
            }
        }

        static Manifest Parse(string text)
        {
            var m = new Manifest();
            // Splitting on '\n' and trimming each line also strips a trailing '\r', so CRLF and LF
            // lists parse the same way.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split('|');
                // Lines with fewer than five '|' fields are skipped, and any fields after the
                // fifth are ignored.
                if (f.Length < 5) continue;
                // The hash is lowercased to match Sha's output. A non-numeric size makes
                // long.Parse throw, and that exception leaves Fetch.
                var p = new Package { Id = f[0], Version = f[1], File = f[2],
                                      Sha256 = f[3].ToLowerInvariant(), Size = long.Parse(f[4]) };
                // File names with a path separator or ".." are skipped, because the name is joined
                // onto both the temp folder and the base URL.
                if (p.File.Contains("/") || p.File.Contains("\\") || p.File.Contains("..")) continue;
                // The manager entry is held apart for self-update. A later manager line replaces
                // an earlier one, but duplicate package ids are all added.
                if (p.Id == "manager") m.Manager = p;
                else if (Ids.Contains(p.Id)) m.Packages.Add(p);
            }
            // Only known package ids count, so a list that holds nothing but a manager entry is
            // still rejected.
            if (m.Packages.Count == 0)
                throw new InvalidDataException("The update list on updates.example is empty.");
            return m;
        }

        // ---------- what's installed ----------
        // One small file in the store, id=version per line. The balance.txt hash is recorded
        // too when we install it, so a later update can tell our file from the player's own.

        static string VersionsFile(Mods mods) => Path.Combine(mods.Store, "versions.txt");

        public static Dictionary<string, string> Installed(Mods mods)
        {
            // Keys are case-insensitive, and when a key repeats, the later line wins.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any error while reading is swallowed, and the code falls back to DLL versions for
            // whatever is still missing.
            try
            {
                var f = VersionsFile(mods);
                if (File.Exists(f))
                    foreach (var line in File.ReadAllLines(f))
                    {
                        // eq > 0 skips lines with no '=' and lines with an empty key.
                        int eq = line.IndexOf('=');
                        if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch { }
            // anything not in the versions file: take the version from its DLL, if it has one
            foreach (var x in new[] { Tuple.Create("replays", "Dow4Replays"), Tuple.Create("replays", "Dow4Observer"), Tuple.Create("balance", "Dow4Balance") })
                if (!d.ContainsKey(x.Item1))
                {
                    // For "replays", Dow4Observer is consulted only when Dow4Replays gave no
                    // version.
                    var v = DllVersion(mods, x.Item2);
                    if (v != null) d[x.Item1] = v;
                }
            return d;
        }

        static string DllVersion(Mods mods, string name)
        {
            try
            {
                // The store copy takes precedence over the plugins copy.
                string p = Path.Combine(mods.Store, name + ".dll");
                if (!File.Exists(p)) p = Path.Combine(mods.Plugins, name + ".dll");
                if (!File.Exists(p)) return null;
                // the assembly version first, then the file version; 0.0.0 and 1.0.0 count as unset
                try
                {
                    var av = AssemblyName.GetAssemblyName(p).Version;
                    // Math.Max turns a missing build (-1) into 0, so an assembly version of "2.3"
                    // becomes "2.3.0".
                    if (av != null && !(av.Major == 1 && av.Minor == 0 && av.Build == 0) &&
                        !(av.Major == 0 && av.Minor == 0 && av.Build == 0))
                        return av.Major + "." + av.Minor + "." + Math.Max(0, av.Build);
                }
                catch { }
                // File version fallback. 0.0.0 counts as unset whatever the private part is, while
                // 1.0.0 counts as unset only when the private part is also 0.
                var v = FileVersionInfo.GetVersionInfo(p);
                if (v.FileMajorPart == 0 && v.FileMinorPart == 0 && v.FileBuildPart == 0) return null;
                if (v.FileMajorPart == 1 && v.FileMinorPart == 0 && v.FileBuildPart == 0 && v.FilePrivatePart == 0) return null;
                return v.FileMajorPart + "." + v.FileMinorPart + "." + v.FileBuildPart;
            }
            catch { return null; }
        }

        static void SaveInstalled(Mods mods, Dictionary<string, string> d)
        {
            Directory.CreateDirectory(mods.Store);
            // The whole file is rewritten with keys sorted, including the "balancefile" hash
            // entry.
            File.WriteAllLines(VersionsFile(mods), d.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));
        }

        /// <summary>The offered packages that are missing or older than what's offered.</summary>
        public static List<Package> Needed(Mods mods, Manifest m)
        {
            var have = Installed(mods);
            var list = new List<Package>();
            foreach (var p in m.Packages)
            {
                // the loader: missing, or a recorded version other than the one offered
                if (p.Id == "loader")
                {
                    // The loader's presence comes from mods, not the version file. If it is
                    // installed but has no recorded version, it is not offered.
                    if (!mods.LoaderInstalled) { list.Add(p); continue; }
                    // Any difference at all triggers a reinstall, even when the offered version is
                    // lower.
                    if (have.TryGetValue("loader", out var lv) && lv != p.Version) list.Add(p);
                    continue;
                }
                // A missing entry or a newer offered version adds the package. For example,
                // offered "1.3.0" against installed "1.2.9" is added, while "1.2" against "1.2.0"
                // is not.
                if (!have.TryGetValue(p.Id, out var v) || Newer(p.Version, v)) list.Add(p);
            }
            return list;
        }

        static bool Newer(string offered, string have)
        {
            // The revision is ignored and a missing build counts as 0. If either side fails to
            // parse, any string difference counts as newer.
            Version a, b;
            if (Version.TryParse(offered, out a) && Version.TryParse(have, out b))
                return new Version(a.Major, a.Minor, Math.Max(0, a.Build))
                     > new Version(b.Major, b.Minor, Math.Max(0, b.Build));
            return offered != have;
        }

        static string Sha(string path)
        {
            // Returns lowercase hex without dashes, the same form Parse stores for manifest
            // hashes.
            using (var sha = SHA256.Create()) using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // the "name" line of a balance file
        static string NameLine(string text)
        {
            foreach (var raw in text.Split('\n'))
            {
                var l = raw.Trim();
                // Only a line starting with "name " (trailing space required) counts. The first
                // such line wins, and "" is returned when there is none.
                if (l.StartsWith("name ", StringComparison.OrdinalIgnoreCase)) return l.Substring(5).Trim();
            }
            return "";
        }

        /// Is balance.txt one the player has changed themselves? Then an update must not
        /// overwrite it -- the incoming file goes to balance.txt.new instead.
        static bool KeepUserBalance(string dest, ZipArchiveEntry e, Dictionary<string, string> have)
        {
            // With no existing file there is nothing to keep, so the entry extracts normally.
            if (!File.Exists(dest)) return false;
            string incoming;
            // The entry is read whole as text here; Extract opens it again if it extracts the
            // entry afterwards.
            using (var r = new StreamReader(e.Open())) incoming = r.ReadToEnd();
            string mine = File.ReadAllText(dest);
            // Files that differ only in carriage returns count as identical, so there is nothing
            // to preserve.
            if (mine.Replace("\r", "") == incoming.Replace("\r", "")) return false;
            // A match with the recorded hash means the file is unchanged since this tool last
            // installed it.
            bool haveMine = have.TryGetValue("balancefile", out var rec) && rec == Sha(dest);
            // no matching recorded hash, but the file's own name line matches the one we
            // ship: it is that profile, so back it up and replace it
            bool sameProfile = NameLine(mine) == NameLine(incoming) && NameLine(mine).Length > 0;
            // The .bak copy is overwritten on every update that replaces the file.
            if (haveMine || sameProfile)
            {
                File.Copy(dest, dest + ".bak", true);
                return false;                      // ours or the same profile: update normally
            }
            // The shipped text goes to .new and the note is set. Returning true makes Extract skip
            // this entry.
            File.WriteAllText(dest + ".new", incoming);
            BalanceNote = "KEPT YOUR BALANCE.TXT (NEW: BALANCE.TXT.NEW)";
            return true;
        }

        // ---------- self-update wire: manifest `manager` entry ----------

        public static bool ManagerNewer(Manifest m) =>
            m.Manager != null && Version.TryParse(m.Manager.Version, out var v) && v > Own;

        static string TempDir
        {
            // The folder is created again on each access if needed, so callers can write to it
            // straight away.
            get { string d = Path.Combine(Path.GetTempPath(), "Dow4ModManager"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary>Download a package and verify it; returns the temp path.</summary>
        static async Task<string> Download(Package p, Action<string, int> progress)
        {
            // Parse has already rejected names with separators or "..", so the target stays inside
            // the temp folder.
            string target = Path.Combine(TempDir, p.File);
            using (var wc = new WebClient())
            {
                wc.DownloadProgressChanged += (s, e) =>
                {
                    // Uses the manifest size when the server sends no length, and caps at 100. For
                    // example, 512 of 2048 bytes reports 25.
                    long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : p.Size;
                    progress("DOWNLOADING " + p.Name.ToUpperInvariant() + " " + p.Version,
                             total > 0 ? (int)Math.Min(100, e.BytesReceived * 100 / total) : 0);
                };
                await wc.DownloadFileTaskAsync(new Uri(Base + p.File), target);
            }
            progress("CHECKING " + p.Name.ToUpperInvariant(), 100);
            var info = new FileInfo(target);
            // Hashing runs off the calling thread, so a large package does not block it.
            string sha = await Task.Run(() =>
            {
                using (var s = SHA256.Create()) using (var fs = File.OpenRead(target))
                    return BitConverter.ToString(s.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            });
            // Both the size and the hash must match; otherwise the file is deleted before
            // throwing.
            if (info.Length != p.Size || sha != p.Sha256)
            {
                File.Delete(target);
                throw new InvalidDataException(p.Name + " download was damaged. Try again.");
            }
            return target;
        }

        /// <summary>Unpack the zip's game files into place, replacing what's there.</summary>
        static void Extract(Mods mods, Package p, string zip, Dictionary<string, string> have)
        {
            // The trailing separator stops the StartsWith check below from accepting a sibling
            // folder whose name begins with the game folder's name.
            string root = Path.GetFullPath(mods.Game).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            using (var z = ZipFile.OpenRead(zip))
                foreach (var e in z.Entries)
                {
                    // Entries with an empty Name are directories and are created implicitly by the
                    // files inside them.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string dest = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                    // An existing doorstop_config.ini is left alone; it is written only when
                    // absent.
                    if (p.Id == "loader" && e.FullName == "doorstop_config.ini" && File.Exists(dest)) continue;
                    // the shared balance file: the player's own, if it's their own
                    if (p.Id == "balance" && e.FullName.Equals("BepInEx/balance/balance.txt", StringComparison.OrdinalIgnoreCase)
                        && KeepUserBalance(dest, e, have)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Writing to .part and then moving means a failed extraction never leaves a
                    // half-written file at dest.
                    string part = dest + ".part";
                    e.ExtractToFile(part, true);
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(part, dest);
                }
        }

        /// <summary>Fetch, verify and unpack a set of packages. The game must be closed.</summary>
        public static async Task Install(Mods mods, List<Package> packages, Action<string, int> progress)
        {
            // Read before anything is installed, because afterwards AnyInstalled would no longer
            // reflect a first install.
            bool fresh = !mods.AnyInstalled;               // first ever install -> replays viewer on
            var have = Installed(mods);
            // Cleared so the note reflects only this run.
            BalanceNote = null;
            // Sorted by position in Ids, which gives loader, then replays, then balance.
            foreach (var p in packages.OrderBy(x => Array.IndexOf(Ids, x.Id)))   // loader go in first
            {
                string zip = await Download(p, progress);
                progress("INSTALLING " + p.Name.ToUpperInvariant(), 100);
                await Task.Run(() => Extract(mods, p, zip, have));
                try { File.Delete(zip); } catch { }
                // The version record is saved after each package, so a failure on a later package
                // keeps earlier ones recorded.
                have[p.Id] = p.Version;
                // The hash is recorded only when balance.txt was actually replaced. When the
                // player's file was kept, the old record stays.
                if (p.Id == "balance" && BalanceNote == null)
                {
                    string bf = Path.Combine(mods.Game, "BepInEx", "balance", "balance.txt");
                    if (File.Exists(bf)) have["balancefile"] = Sha(bf);
                }
                SaveInstalled(mods, have);
            }
            mods.RefreshEnabled();
            // The replays viewer is switched on only for a first install, and only when the viewer
            // is Off and Dow4Replays is available.
            if (fresh && mods.Viewer == Viewer.Off && mods.Available("Dow4Replays"))
                mods.Viewer = Viewer.Replays;
        }

        // ---------- self-update ----------

        /// <summary>Swap this very executable for the newer one and run it. The running
        /// process keeps the old file name open, so it's renamed aside first and the new
        /// one takes its place; the .old copy is swept up next start-up.</summary>
        public static async Task<bool> SelfUpdate(Package p, string game, Action<string, int> progress)
        {
            string fresh = await Download(p, progress);
            string me = Application.ExecutablePath;
            string old = me + ".old";
            if (File.Exists(old)) File.Delete(old);
            // The running executable's file can be renamed but not overwritten, so it is moved
            // aside first.
            File.Move(me, old);
            try
            {
                File.Copy(fresh, me, true);
            }
            catch
            {
                // Restores the original file name if copying the new executable fails, then
                // rethrows.
                File.Move(old, me);          // put the old one back, the user keeps their tool
                throw;
            }
            try { File.Delete(fresh); } catch { }
            // Starts the new executable with the game path as one quoted argument. Reaching this
            // point always returns true.
            Process.Start(new ProcessStartInfo(me, "\"" + game + "\"") { UseShellExecute = false });
            return true;
        }

        public static void CleanOld()
        {
            // Failures are ignored; CleanOld will try again on a later start.
            try { string old = Application.ExecutablePath + ".old"; if (File.Exists(old)) File.Delete(old); }
            catch { }
        }
    }
}
