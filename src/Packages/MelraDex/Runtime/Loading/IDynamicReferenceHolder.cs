/*
 * Category-bearing holder with a settable integer ID, dynamic MagicAsset references, and a
 * combined ID-set-and-refresh call.
 */
using System.Collections.Generic;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IDynamicReferenceHolder : ICategoryAccessor
    {
        int ID { get; set; }
        List<MagicAsset> GetDynamicReferences();
        void SetIDAndRefresh(int newID);
    }
}
