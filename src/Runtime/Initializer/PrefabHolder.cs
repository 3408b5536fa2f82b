/*
 * An empty MonoBehaviour: it adds no fields, methods or behavior.
 */
using UnityEngine;

namespace Magic.Packages.MelraDex
{
    public class PrefabHolder : MonoBehaviour
    {
    }
}
