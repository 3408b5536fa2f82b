/*
 * Spreads work over frames by keeping a per-frame time budget and yielding whenever that budget is
 * spent. A coroutine tracks frame time with a shared static Stopwatch that restarts at each end of
 * frame. NeedSlice compares its ticks with MaxDelay, and DoSlice yields one frame. After a delayed
 * setup, several worker coroutines drain shared first-pass and second-pass queues of ISliceable
 * objects, then step their own queues of custom routines in turn; one more worker serves
 * scene-load routines. Callers enqueue work through the static methods.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;
using System.Linq;
using Magic.Helpers;
using Magic.Packages.MelraDex.Runtime.Loading;
using UnityEngine.Profiling;
using System;

[HelpURL("https://wiki.example/wiki/spaces/TOOL/pages/240746570/Magic+Loading")]
public class MagicSlicer : SingletonNoEdit<MagicSlicer>
{
    public static Coroutine ReturnInstant;
    public bool IsInit { get; set; } = false;
    /// <summary>
    /// Order matters here: the tick budget and the Stopwatch must exist before any worker calls
    /// NeedSlice. The worker queues are built only in the delayed callback, so IsInit and the
    /// deferred ready actions depend on it.
    /// </summary>
    public override void Awake()
    {
        base.Awake();

        // Start and stop immediatly used to returns fast when slicing not needed
        ReturnInstant = StartCoroutine(WaitOneFrame());

        // static Value initialisation
        ComputeMaxDelay();

        watch = new Stopwatch();
        StartCoroutine(WatchManager());

        MagicUtility.RunAfter(() =>
        {
            Queue<MagicEnumerator> array = null;
            int i = 0;


            // Builds one custom queue and one worker per processSliceCpt; with the default 5,
            // indices 0 to 4 are used and the scene-load worker receives index 5 from the finished
            // loop counter.
            for (i = 0; i < processSliceCpt; i++)
            {
                array = new(100);
                slideRunList.Add(StartCoroutine(ProcessSlices(array, i)));
                toSliceCustomList.Add(array);
            }

            sceneLoadSlice = new(100);
            sceneLoadRun = StartCoroutine(ProcessSlices(sceneLoadSlice, i));

            IsInit = true;

            // Fires every action queued by ExecuteWhenReady before setup finished.
            executeWhenReadyActions?.Invoke();
        }, 1f, true, "");
    }
    /// <summary>
    /// These queues are shared by all workers, so a pass item is run by whichever worker dequeues
    /// it first.
    /// </summary>
    private Queue<ISliceable> firstPass = new(100);
    private Queue<ISliceableSecondPass> secondPass = new(100);

    /// <summary>
    /// Per-frame budget in milliseconds, turned into Stopwatch ticks only when ComputeMaxDelay
    /// runs.
    /// </summary>
    public float maxDelayMs = .1f;
    public float maxDelayMsEditor = .1f;
    public float minFpsBeforeDelay = 15f;
    public float maxMsIsBelowFPSProcessAnyway = 30f;
    public bool forceSliceBetweenInstantiateDuringGameplay = true;
    public int forceSliceBetweenInstantiateDuringGameplayEveryXInstance = 10;

    public static bool ForceNoSlice { get; set; } = false;

    private List<Queue<MagicEnumerator>> toSliceCustomList = new();
    private List<Coroutine> slideRunList = new();
    private Queue<MagicEnumerator> sceneLoadSlice = new();

    private Coroutine sceneLoadRun;

    public int processSliceCpt = 5;

    public bool limitProcessIfLowFps = false;

    public bool forceBoostMode = false;
    public bool delayAllFrameIfSlice = false;
    public bool delayAllFrameIfSliceEditor = false;

    public bool lessSliceDuringLoading = false;

    private static bool boostMode = false;
    /// <summary>
    /// True when the static flag is set, when forceBoostMode is on, or when lessSliceDuringLoading
    /// is on and no player is in the loaded scenes; boost scales the budget and turns off the
    /// whole-frame delay rule.
    /// </summary>
    public static bool BoostMode
    {
        get => boostMode || (SingletonNoEdit<MagicSlicer>.singleton.forceBoostMode || (SingletonNoEdit<MagicSlicer>.singletonNoGet.lessSliceDuringLoading && !SingletonNoEdit<LoadScheduler>.singleton.AtLeastOnePlayerInLoadedScenes)); set => boostMode = value;
    }

    /// <summary>
    /// With a 10 MHz Stopwatch.Frequency, 0.1 ms gives 0.001 × 0.1 × 10,000,000 = 1000 ticks.
    /// </summary>
    public void ComputeMaxDelay()
    {
        MaxDelay = (long)(0.001f * maxDelayMs * Stopwatch.Frequency);
    }

    public int ratioDelayBoostMode = 10;
    /// <summary>
    /// In boost mode the stored tick budget is multiplied by ratioDelayBoostMode, so 1000 ticks
    /// become 10000, which is 1 ms at 10 MHz.
    /// </summary>
    public static long MaxDelay
    {
        get
        {
            return BoostMode ? maxDelay * SingletonNoEdit<MagicSlicer>.singleton.ratioDelayBoostMode : maxDelay;
        }
        set => maxDelay = value;
    }

    private bool slicedThisFrame = false;
    private WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();

    private IEnumerator WaitOneFrame()
    {
        yield return null;
    }

    /// <summary>
    /// Zeroes and restarts the frame timer at each end of frame and clears slicedThisFrame, so
    /// NeedSlice measures work done since the last frame ended. It reads the static watch on every
    /// pass, so it follows the instance DoSlice swaps in.
    /// </summary>
    private IEnumerator WatchManager()
    {
        while (enabled)
        {
            watch.Start();
            yield return waitFrame;
            slicedThisFrame = false;
            watch.Stop();
            watch.Reset();
            watch.Start();
        }
    }
    private int currentSliceCpt = 0;

    /// <summary>
    /// The first pass is drained completely before any second-pass item runs. The second pass stops
    /// as soon as first-pass items arrive. Custom routines only step while both pass queues are
    /// empty. A budget check follows every item, so at most one item runs past the budget before
    /// the worker yields.
    /// </summary>
    private IEnumerator ProcessSlices(Queue<MagicEnumerator> toSliceCustom, int index)
    {
        watch.Start();

        while (enabled)
        {
            // Nothing to process, wait for the next frame
            if (firstPass.Count <= 0 && secondPass.Count <= 0 && toSliceCustom.Count <= 0)
            {
                // An idle worker polls once per frame.
                yield return null;
                continue;
            }

            // If slice needed, do it before blocking the main thread
            if (NeedSlice())
            {
                yield return DoSlice();
            }

            do
            {
                if (NeedSlice())
                {
                    yield return DoSlice();
                }

                if (firstPass.Count > 0)
                {
                    ISliceable sliceable = firstPass.Dequeue();
                    if (sliceable != null)
                    {
                        sliceable.OnSliceFirstPass();

                        if (NeedSlice())
                        {
                            yield return DoSlice();
                        }
                    }
                }
            }
            while (firstPass.Count > 0);

            if (NeedSlice())
            {
                yield return DoSlice();
            }

            if (firstPass.Count <= 0)
            {
                do
                {
                    if (NeedSlice())
                    {
                        yield return DoSlice();
                    }

                    if (secondPass.Count > 0)
                    {
                        var sliceable = secondPass.Dequeue();
                        if (sliceable != null)
                        {
                            sliceable.OnSliceSecondPass();
                            if (NeedSlice())
                            {
                                yield return DoSlice();
                            }
                        }
                    }
                }
                while (firstPass.Count <= 0 && secondPass.Count > 0);
            }

            if (NeedSlice())
            {
                yield return DoSlice();
            }

            // Pass items that arrived during this round restart the loop, so they run before any
            // custom routine.
            if (firstPass.Count > 0 || secondPass.Count > 0)
            {
                continue;
            }

            while (toSliceCustom.Count > 0 && firstPass.Count <= 0 && secondPass.Count <= 0)
            {
                // Each custom routine advances one step per turn and goes back to the tail, so
                // routines in one queue interleave: with A and B queued, steps run A, B, A, B.
                var currentAction = toSliceCustom.Dequeue();

                if (currentAction == null)
                    continue;

                string signature = currentAction.Signature;
                try
                {

                    // A finished routine is not put back, and the custom loop exits to recheck the
                    // passes.
                    if (!currentAction.MoveNext())
                        break; //ARRET DE LA SLICE

                }
                catch (Exception e)
                {
                    MagicDebug.DebugLogError("SliceException : " + e);
                }
                if (currentAction == null)
                {
                    Debug.LogError("SlicerException : Null currentAction of type " + signature);
                }
                else
                {
                    // The routine's yielded value goes to Unity. A null holds this whole worker,
                    // passes included, for a frame, and a YieldInstruction such as WaitForSeconds
                    // holds it for its duration.
                    yield return currentAction.Current;
                }

                if (NeedSlice())
                {
                    yield return DoSlice();
                }

                if (currentAction != null)
                    toSliceCustom.Enqueue(currentAction);
            }
        }
    }

    int sliceCpt = 0;
    /// <summary>
    /// Only the first slice in a frame stops the timer, sets slicedThisFrame and increments
    /// nbOfSlices. Every call then waits one frame and replaces the shared watch with a freshly
    /// started one, which WatchManager and all workers read from then on.
    /// </summary>
    public static IEnumerator DoSlice()
    {
        if (!SingletonNoEdit<MagicSlicer>.singleton.slicedThisFrame)
        {
            watch.Stop();
            SingletonNoEdit<MagicSlicer>.singleton.slicedThisFrame = true;
            nbOfSlices++;
        }

        yield return null;

        watch = Stopwatch.StartNew();
    }

    public static int nbOfSlices = 0;
    public static Stopwatch watch;
    public static bool NeedSlice()
    {
        // When slicing is switched off or not set up yet, callers run on without pausing.
        if (ForceNoSlice || !SingletonNoEdit<MagicSlicer>.singleton || watch == null)
            return false;

        // With delayAllFrameIfSlice and no boost, once any worker has sliced this frame, every
        // later check yields until WatchManager clears the flag at end of frame.
        if (!BoostMode && SingletonNoEdit<MagicSlicer>.singleton.delayAllFrameIfSlice && SingletonNoEdit<MagicSlicer>.singleton.slicedThisFrame)
        {
            return true;
        }

        // With a player in the loaded scenes and FPS under minFpsBeforeDelay (15), this yields
        // while the frame has run less than maxMsIsBelowFPSProcessAnyway (30 ms, or 300,000 ticks
        // at 10 MHz); past that, the normal budget test decides.
        if (SingletonNoEdit<MagicSlicer>.singleton.limitProcessIfLowFps 
            && SingletonNoEdit<LoadScheduler>.singleton.AtLeastOnePlayerInLoadedScenes
            && PerfTracker.FPS < SingletonNoEdit<MagicSlicer>.singleton.minFpsBeforeDelay
            && watch.ElapsedTicks < SingletonNoEdit<MagicSlicer>.singleton.maxMsIsBelowFPSProcessAnyway * .001f * Stopwatch.Frequency)
        {
            return true;
        }

        return watch.ElapsedTicks > MaxDelay;
    }
    /// <summary>
    /// Empties every worker's custom queue and both pass queues; the scene-load queue is left as it
    /// is.
    /// </summary>
    public static void ClearAllToSlice()
    {
        for (int i = 0; i < SingletonNoEdit<MagicSlicer>.singletonNoGet.toSliceCustomList.Count; i++)
        {
            SingletonNoEdit<MagicSlicer>.singletonNoGet.toSliceCustomList[i].Clear();
        }

        SingletonNoEdit<MagicSlicer>.singletonNoGet.firstPass.Clear();
        SingletonNoEdit<MagicSlicer>.singletonNoGet.secondPass.Clear();
    }

    /// <summary>
    /// Runs the routine as its own coroutine on the slicer, outside the worker queues, with a
    /// budget check after each step.
    /// </summary>
    public static Coroutine Queue(IEnumerator routine)
    {
        return SingletonNoEdit<MagicSlicer>.singleton.StartCoroutine(Execute(routine));
    }

    public static IEnumerator Execute(IEnumerator routine, int priority = 0)
    {
        while (routine.MoveNext())
        {
            yield return routine.Current;

            if (NeedSlice())
            {
                yield return DoSlice();
            }
        }
    }

    /// <summary>
    /// Wraps the routine at once; if the worker queues do not exist yet, a coroutine waits until
    /// SlideInit reports them and then enqueues it.
    /// </summary>
    public static void ExecuteWhenPossible(IEnumerator routine, int priority = 0, bool sceneLoad = false)
    {
        MagicEnumerator toAdd = new(routine, priority);

        if (SlideInit())
        {
            EffectiveExecuteWhenPossible(toAdd, sceneLoad);
        }
        else
        {
            SingletonNoEdit<MagicSlicer>.singleton.StartCoroutine(MagicUtility.RunWhenTrue(() =>
            {
                EffectiveExecuteWhenPossible(toAdd, sceneLoad);
            }, () => SlideInit()));
        }
    }


    /// <summary>
    /// After setup, the action runs at once; before setup, it is added to the delegate that the
    /// delayed setup invokes.
    /// </summary>
    public static void ExecuteWhenReady(Action action)
    {
        if (SingletonNoEdit<MagicSlicer>.singletonNoGet.IsInit)
        {
            action?.Invoke();
        }
        else
        {
            SingletonNoEdit<MagicSlicer>.singletonNoGet.executeWhenReadyActions += action;
        }
    }

    private Action executeWhenReadyActions;




    /// <summary>
    /// Ready once the slicer exists and at least one custom worker queue has been built.
    /// </summary>
    private static bool SlideInit()
    {
        return SingletonNoEdit<MagicSlicer>.singletonNoGet && SingletonNoEdit<MagicSlicer>.singletonNoGet.toSliceCustomList.Count > 0;
    }
    /// <summary>
    /// Scene-load routines go to the single scene-load worker. Others are spread round-robin, so
    /// with processSliceCpt 5, successive calls land in queues 0, 1, 2, 3, 4, 0.
    /// </summary>
    private static void EffectiveExecuteWhenPossible(MagicEnumerator toAdd, bool sceneLoad = false)
    {
        if (sceneLoad)
        {
            SingletonNoEdit<MagicSlicer>.singletonNoGet.sceneLoadSlice.Enqueue(toAdd);
            return;
        }

        SingletonNoEdit<MagicSlicer>.singletonNoGet.toSliceCustomList[SingletonNoEdit<MagicSlicer>.singletonNoGet.currentSliceCpt].Enqueue(toAdd);

        SingletonNoEdit<MagicSlicer>.singletonNoGet.currentSliceCpt
            = (SingletonNoEdit<MagicSlicer>.singletonNoGet.currentSliceCpt + 1) % SingletonNoEdit<MagicSlicer>.singletonNoGet.processSliceCpt;
    }

    public static void AddToFirstPass(ISliceable toAdd)
    {
        SingletonNoEdit<MagicSlicer>.singletonNoGet.firstPass.Enqueue(toAdd);
    }

    public static void AddToSecondPass(ISliceableSecondPass toAdd)
    {
        SingletonNoEdit<MagicSlicer>.singletonNoGet.secondPass.Enqueue(toAdd);
    }



    public static void AddCustom(IEnumerator routine, int prio = 0)
    {
        EffectiveAddCustom(routine, prio);
    }
    /// <summary>
    /// Enqueues round-robin without waiting for setup. If the queues are not built yet, the
    /// indexing throws and the exception is only logged, so the routine is not queued.
    /// </summary>
    private static void EffectiveAddCustom(IEnumerator routine, int prio)
    {
        try
        {
            MagicEnumerator toAdd = new(routine, prio);
            SingletonNoEdit<MagicSlicer>.singletonNoGet.toSliceCustomList[SingletonNoEdit<MagicSlicer>.singletonNoGet.currentSliceCpt].Enqueue(toAdd);
            SingletonNoEdit<MagicSlicer>.singletonNoGet.currentSliceCpt
                = (SingletonNoEdit<MagicSlicer>.singletonNoGet.currentSliceCpt + 1) % SingletonNoEdit<MagicSlicer>.singletonNoGet.processSliceCpt;
        }
        catch (Exception e)
        {
            MagicDebug.DebugLogException(e);
        }
    }

    /// <summary>
    /// Budget in Stopwatch ticks; the default of 100 holds only until Awake calls ComputeMaxDelay.
    /// </summary>
    public static long maxDelay = 100;
}
