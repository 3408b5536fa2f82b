/*
 * Base component that turns a trigger into a scene load and unload through LoadScheduler, guarding
 * against repeated or overlapping runs. Subclasses call LoadLevel, which checks the flags, raises
 * OnStarted, schedules loading sceneToLoad and unloading sceneToUnload, and marks each as pending.
 * The two callbacks clear those marks and raise OnFinished once neither is pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Magic.SceneManagement;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public abstract class SceneLoaderBase : MonoBehaviour
    {
        [Tooltip("If true, can only trigger once")]
        public bool onlyLoadOnce = false;

        [Tooltip("If true, this scene group can only be loaded once at a time. Useful if multiple triggers can load the same place")]
        public bool useUniqueScene = false;
        [Tooltip("If true, don't wait for current load to finish before loading another time")]
        public bool canRunInParallel = false;
        [Tooltip("If true, don't wait for current load to finish before loading another time")]
        public bool useNeighbourSystem = false;

        protected bool loading = false;
        protected bool unloading = false;
        protected bool ranOnce = false;

        [FormerlySerializedAs("sceneGroupEntered")]
        public SceneReference enteredScene;
        [FormerlySerializedAs("sceneGroupToLoad")]
        public SceneReference sceneToLoad;
        [FormerlySerializedAs("sceneGroupToUnload")]
        public SceneReference sceneToUnload;

        public event Action OnFinished;
        public event Action OnStarted;

        protected void LoadLevel(LoadSceneMode mode = LoadSceneMode.Additive)
        {
            Load(false, Vector3.zero, mode);
        }


        protected void LoadLevel(Vector3 offset, LoadSceneMode mode = LoadSceneMode.Additive)
        {
            Load(true, offset, mode);
        }

        private void Load(bool useOffset, Vector3 offset, LoadSceneMode mode = LoadSceneMode.Additive)
        {
            // Once-only and neighbour modes refuse a run while anything is pending or after any
            // earlier run; without canRunInParallel a run is also refused while a load or unload
            // is pending.
            if (onlyLoadOnce || useNeighbourSystem)
            {
                if (loading || unloading || ranOnce)
                    return;
            }
            if (!canRunInParallel)
            {
                if (loading || unloading)
                    return;
            }
            if (useNeighbourSystem)
            {
                // Neighbour mode only marks the run and raises OnStarted; it schedules no load or
                // unload itself.
                ranOnce = true;
                if (OnStarted != null)
                {
                    OnStarted();
                    return;
                }
            }
            else
            {
                if (useUniqueScene)
                {
                    // With useUniqueScene, a sceneToLoad whose IsDone is already true is not
                    // requested again.
                    if (sceneToLoad.IsDone)
                        return;
                }

                OnStarted?.Invoke();
                if (sceneToLoad != null)
                {
                    loading = true;
                    if (!useOffset)
                        LoadScheduler.LoadScene(sceneToLoad, LoadCallback, mode);
                    else
                        LoadScheduler.LoadScene(sceneToLoad, offset, LoadCallback, mode);
                }

                if (sceneToUnload.RuntimeKeyIsValid())
                {
                    unloading = true;
                    LoadScheduler.UnloadScene(sceneToUnload, UnloadCallback);
                }
            }
        }

        protected virtual void LoadCallback(List<Scene> scenes)
        {
            ranOnce = true;
            loading = false;
            // OnFinished waits for both halves: if load and unload were both scheduled and the
            // load callback comes first, unloading is still true, so only the later UnloadCallback
            // raises it.
            if (!unloading)
                OnFinished?.Invoke();
        }
        protected virtual void UnloadCallback()
        {
            ranOnce = true;
            unloading = false;
            if (!loading)
                OnFinished?.Invoke();
        }
    }
}
