/*
 * Exposes the Unity object that holds the deep references.
 */
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IDeepReferencer
    {
        public UnityEngine.Object Holder { get; }
    }
}
