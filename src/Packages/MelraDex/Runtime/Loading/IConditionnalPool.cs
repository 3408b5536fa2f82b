/*
 * Lets an object report through CanBePooled whether it may be pooled.
 */
namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IConditionnalPool
    {
        bool CanBePooled { get; }
    }
}
