/*
 * Pool lifecycle hooks: a coroutine run before pooling, plus instantiate and release callbacks.
 */
using System.Collections;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IPooled
    {
        public IEnumerator OnPrePool();
        public void OnInstantiate();
        public void OnRelease();
    }
}
