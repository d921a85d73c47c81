/*
 * The parsed update list: the offered packages, and the manager entry held apart for self-update.
 */
using System.Collections.Generic;

namespace Dow4ModManager
{
    internal class Manifest
    {
        public Package Manager;
        public readonly List<Package> Packages = new List<Package>();
    }
}
