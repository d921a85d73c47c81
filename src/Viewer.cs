/*
 * Viewer choices; Install moves Off to Replays on a first install.
 */
namespace Dow4ModManager
{
    enum Viewer { Off, Replays, Observer }
}
