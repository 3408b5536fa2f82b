/*
 * Exposes a read-only SceneReference for types that describe a scene.
 */
namespace Magic.SceneManagement
{
    public interface ISceneDescriptor
    {
        public SceneReference SceneReference { get; }
    }
}
