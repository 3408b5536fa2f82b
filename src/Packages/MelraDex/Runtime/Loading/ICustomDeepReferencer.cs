/*
 * Extends IDeepReferencer with explicit lists of MagicAsset and PooledObject dependencies.
 */
using System.Collections.Generic;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface ICustomDeepReferencer : IDeepReferencer
    {
        List<MagicAsset> GetMagicAssetsDependencies();
        List<PooledObject> GetPooledObjectDependencies();
    }
}
