/*
 * Kinds of content repair passed to IScannableResourceMap.OnFixContent, each with an explicit
 * integer value.
 */
namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public enum EResourceMapFixType
    {
        Clean = 1,
        Update = 2,
        Complete = 3,
        Recreate = 4,
        Custom = 5,
        BrokenDependencies = 8,
        ID_Migration = 16
    }
}
