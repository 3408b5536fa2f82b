/*
 * Resource map reacting to asset scan, delete and inspect, returning an asset's resources, and
 * applying EResourceMapFixType repairs that collect issue strings.
 */
using System.Collections.Generic;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IScannableResourceMap
    {
        public void OnScan(MagicAsset asset);
        public void OnDelete(MagicAsset asset);
        public List<MagicAsset> GetResourceForAsset(MagicAsset asset);

        public bool OnFixContent(EResourceMapFixType fixType, List<string> issues);
        public void OnInspect(MagicAsset asset);
    }
}
