/*
 * Lifecycle of the game files: download needed, downloading, ready to play.
 */
namespace MelvoVan.Scripts
{
    public enum GameStatus
    {
        LoadRequired,
        Loading,
        Ready,
    }
}
