using System.IO;
using MelonLoader.Utils;

namespace ValvaRel
{
    // Where a mod keeps its files: a folder named Root inside the
    // user's UserData folder. Set Root before looking for anything.
    public static class AssetFiles
    {
        public static string Root = "Mod";

        /// <summary>
        /// For Root "Bot Player" and name "x", this is UserData/Bot Player/x.
        /// </summary>
        public static string SaveFolder(string name)
            => Path.Combine(MelonEnvironment.UserDataDirectory, Root, name);
    }
}
