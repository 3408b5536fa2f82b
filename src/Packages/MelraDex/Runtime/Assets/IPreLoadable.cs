/*
 * Declares sync and coroutine preloading, unloading and a load-at-start flag;
 * ResourceManager.RemoveRef calls DoUnload.
 */
using System.Collections;

public interface IPreLoadable
{
    void Preload();
    IEnumerator PreloadAsync();
    void DoUnload();
    bool LoadAtStart();
}
