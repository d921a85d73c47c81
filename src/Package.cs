/*
 * One entry of the update list: a package file with the version, hash and size it must have.
 */
namespace Dow4ModManager
{
    internal class Package
    {
        public string Id, Version, File, Sha256;
        public long Size;

        // the readable name that the progress lines show
        public string Name => Updater.NameOf(Id);
    }
}
