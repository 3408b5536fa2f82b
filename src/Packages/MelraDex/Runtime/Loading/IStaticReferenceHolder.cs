/*
 * Exposes the list of PooledObject references an object holds statically.
 */
using System.Collections.Generic;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IStaticReferenceHolder
    {
        public List<PooledObject> References { get; }
    }
}
