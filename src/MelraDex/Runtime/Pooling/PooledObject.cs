/*
 * Component carried by each pooled instance. It lists the trails, dynamic references and IPooled
 * components that pooling code works with, plus the pool bookkeeping values. OnAddToPool is a
 * coroutine that lets each IPooled component prepare, hands the object back through
 * PoolManager.Release, then reports success to the caller's callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public class PooledObject : MonoBehaviour
    {
        [SerializeField]
        private List<TrailRenderer> allTrail = new List<TrailRenderer>();
        [SerializeField]
        private List<UnityEngine.Object> allDynamicRef = new List<UnityEngine.Object>();

        [SerializeField]
        private List<UnityEngine.Object> allIPooled = new List<UnityEngine.Object>();

        [Header("Pool Info")]
        public int instanceIndex = -1;

        public int instanceID = -1;

        public string ReferenceGUID { get => referenceGUID; set => referenceGUID = value; }

        public List<UnityEngine.Object> AllIPooled { get => allIPooled; set => allIPooled = value; }

        public List<TrailRenderer> AllTrail { get => allTrail; set => allTrail = value; }

        public List<UnityEngine.Object> AllDynamicRef { get => allDynamicRef; set => allDynamicRef = value; }

        public int IndexInCurrentPool { get; set; } = -1;

        private string referenceGUID;

        public Action<PooledObject> onRelease;

        public string poolID;


        public IEnumerator OnAddToPool(PrepoolData originalData, Action<PrepoolData,bool> onPooled)
        {
            //Call call back on pooled objects
            foreach (var monoScript in allIPooled)
            {
                if (monoScript != null)
                {
                    // Each OnPrePool routine is stepped by hand so its yields pass through to the
                    // outer coroutine. After any step where MagicSlicer.NeedSlice reports true, an
                    // extra yield of MagicSlicer.DoSlice follows.
                    IEnumerator routine = (monoScript as IPooled).OnPrePool();
                    while (routine.MoveNext())
                    {
                        yield return routine.Current;

                        if (MagicSlicer.NeedSlice())
                        {
                            yield return MagicSlicer.DoSlice();
                        }
                    }
                }
            }

            //Fully Dispose the object
            PoolManager.Release(this,false,true);


            // Invoked only after release, with true, so the caller learns the entry is pooled.
            onPooled.Invoke(originalData, true);
        }
    }
}
