/*
 * Returns the Unity object behind a game-data implementation.
 */
namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IGameData
    {
        UnityEngine.Object Me();
    }
}
