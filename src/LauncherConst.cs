/*
 * Holds the update server addresses the launcher fetches from: a release folder, a version file
 * and the launcher executable, all on localhost port 8000.
 */
namespace MelvoVan.Scripts
{
    public static class LauncherConst
    {
        public const string URL_REFERENCE = "localhost";
        // Exactly 30 characters: FileDownloader cuts URL_PREFIX_LENGTH characters off each URL.
        public const string LOAD_REFERENCE = "http://localhost:8000/release/";
        public const string LOAD_REFERENCE_VERSION = "http://localhost:8000/version.txt";
        public const string LOAD_REFERENCE_LAUNCHER = "http://localhost:8000/melvovan.exe";
        public const string GAME_DIRECTORY = "Game";
    }
}
