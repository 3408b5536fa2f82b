using System.Collections;
using System.Collections.Generic;
using Magic.Packages.MelraDex.Runtime.Loading;
using UnityEngine;

namespace MelraDexExample
{
    /// <summary>The game's pooled crate: counts what the pool does to it.</summary>
    public class Crate : MonoBehaviour, IPooled
    {
        public int prepooled, instantiated, released;

        public IEnumerator OnPrePool()
        {
            prepooled++;
            yield return null;
        }

        public void OnInstantiate()
        {
            instantiated++;
        }

        public void OnRelease()
        {
            released++;
        }
    }

    /// <summary>The game's dispenser: which assets it may spawn is known only at runtime.</summary>
    public class Dispenser : MonoBehaviour, IDynamicReferenceHolder
    {
        public List<MagicAsset> contents = new List<MagicAsset>();
        public int category = -1;

        public int ID { get; set; }

        public int GetCategory()
        {
            return category;
        }

        public List<MagicAsset> GetDynamicReferences()
        {
            return contents;
        }

        public void SetIDAndRefresh(int newID)
        {
            ID = newID;
        }
    }

    /// <summary>The game's data loaded before a level: a sound bank.</summary>
    public class SoundBank : IPreLoadable
    {
        public string bankName;
        public bool loaded;
        public int unloads;

        public void Preload()
        {
            loaded = true;
        }

        public IEnumerator PreloadAsync()
        {
            yield return null;
            loaded = true;
        }

        public void DoUnload()
        {
            loaded = false;
            unloads++;
        }

        public bool LoadAtStart()
        {
            return false;
        }
    }
}
