/*
 * Static hub for loading progress: a fixed set of LoadingPhase objects, a current phase, readiness
 * flags and events. Internal code advances CurrentLoadingPhase, which completes the previous phase
 * and starts the new one, and calls the Notify methods to raise the matching public events.
 * Outside code can only read the state and subscribe. Unload notifications also record when the
 * latest unload began, for WasBeforeLastUnload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Magic.Packages.MelraDex;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public static class LoadSchedulerNotifier
    {
        #region FSM
        
        /// <summary>
        /// Order follows declaration: None is 0 and Done is 8, e.g. LevelLoading has Order 5.
        /// </summary>
        public enum ELoadingPhaseID
        {
            None,
            ToolScene,
            Managers,
            DefaultPools,
            LevelPreloading,
            LevelLoading,
            LevelPostLading,
            Unloading,
            Done,
        }

        public class LoadingPhase
        {
            public ELoadingPhaseID PhaseID { get; private set; }
            bool isStarted = false;
            public bool IsStarted
            {
                get => isStarted;
                // Every true assignment raises OnStarted, not only the first; setting false raises
                // nothing. IsCompleted works the same way with OnCompleted.
                internal set
                {
                    isStarted = value;
                    if (value) OnStarted?.Invoke();
                }
            }
            bool isCompleted = false;
            public bool IsCompleted
            {
                get => isCompleted;
                internal set
                {
                    isCompleted = value;
                    if (value) OnCompleted?.Invoke();
                }
            }

            public event Action OnStarted;
            public event Action OnCompleted;

            public int Order => (int)PhaseID;

            internal LoadingPhase(ELoadingPhaseID id)
            {
                PhaseID = id;
            }
        }

        private static LoadingPhase currentLoadingPhase = null; 
        public static LoadingPhase CurrentLoadingPhase
        {
            get => currentLoadingPhase;
            internal set
            {
                // The outgoing phase is completed before the new one is stored and started;
                // assigning the phase that is already current skips completion but raises its
                // OnStarted again.
                if (currentLoadingPhase != null && currentLoadingPhase != value) currentLoadingPhase.IsCompleted = true;
                currentLoadingPhase = value;
                CurrentLoadingPhase.IsStarted = true;
            }
        }

        /// <summary>
        /// One shared instance per phase; None and Done have no phase object here.
        /// </summary>
        public static LoadingPhase ToolSceneLoadingPhase = new LoadingPhase(ELoadingPhaseID.ToolScene);
        public static LoadingPhase GlobalManagerLoadingPhase = new LoadingPhase(ELoadingPhaseID.Managers);
        public static LoadingPhase DefaultPoolsLoadingPhase = new LoadingPhase(ELoadingPhaseID.DefaultPools);
        public static LoadingPhase LevelPreloadingPhase = new LoadingPhase(ELoadingPhaseID.LevelPreloading);
        public static LoadingPhase LevelLoadingPhase = new LoadingPhase(ELoadingPhaseID.LevelLoading);
        public static LoadingPhase LevelPostLoadingPhase = new LoadingPhase(ELoadingPhaseID.LevelPostLading);
        public static LoadingPhase UnloadPhase = new LoadingPhase(ELoadingPhaseID.Unloading);

        internal static bool toolReady = false;

        static bool startupDone = false;

        /// <summary>
        /// These three flags are plain stores: setting them raises none of the events below.
        /// </summary>
        public static bool StartupDone 
        {
            get => startupDone;
            internal set
            {
                startupDone = value;
            }
        }
        static bool prepoolDone = false;
        public static bool PrepoolingDone
        {
            get => prepoolDone;
            internal set
            {
                prepoolDone = value;
            }
        }

        static bool isReady = false;
        public static bool IsReady
        {
            get => isReady;
            internal set
            {
                isReady = value;
            }
        }
        #endregion

        #region Notification
        internal static void NotifyLoadingStarted()
        {
            OnLoadStart?.Invoke();
        }
        internal static void NotifyLoadingEnded()
        {
            OnLoadEnd?.Invoke();
        }

        public static event Action OnLoadStart;
        public static event Action OnLoadEnd;

        public static event Action<MagicAsset> OnPrepooled;
        public static event Action OnAddressablesReady;
        public static event Action OnStartUpDone;
        public static event Action OnPrepoolEnd;

        public static event Action OnUnloadStart;
        public static event Action OnUnloadEnd;
        public static event Action<List<LevelDescriptor>> OnEditorLoaded;

        public static bool isUnloading = false;
        internal static float lastTimeUnload = 0;

        internal static void NotifyUnloadingStarted() 
        {
            // Repeated start notifications are ignored until NotifyUnloadingEnded clears
            // isUnloading, so OnUnloadStart fires once per unload and lastTimeUnload keeps the
            // first start time; handlers run before isUnloading is set, so they still see false.
            if (!isUnloading)
            {
                OnUnloadStart?.Invoke();
                isUnloading = true;
                lastTimeUnload = Time.unscaledTime;
            }
        }


        public static bool WasBeforeLastUnload(float timeCheck)
        {
            // Zero counts as no time: with lastTimeUnload 12.5, 10 gives true, 15 false and 0
            // false; before any unload lastTimeUnload is 0, so any positive time gives false.
            return timeCheck <= lastTimeUnload && timeCheck != 0.0f;
        }

        internal static void NotifyPrepooled(MagicAsset pooled)
        {
            OnPrepooled?.Invoke(pooled);
        }
        internal static void NotifyPrepoolOver()
        {
            OnPrepoolEnd?.Invoke();
        }
        internal static void NotifyStartupDone()
        {
            OnStartUpDone?.Invoke();
        }
        internal static void NotifyAddressablesReady()
        {
            OnAddressablesReady?.Invoke();
        }
        internal static void NotifyUnloadingEnded()
        {
            // OnUnloadEnd handlers run before isUnloading is cleared, so they still see true.
            OnUnloadEnd?.Invoke();
            isUnloading = false;
        }
        #endregion
    }
}
