/*
 * Tests MagicSlicer, which runs enumerator work and SlicedBehaviour pass callbacks spread over
 * frames. Steps yields once per entry and Sliced logs each pass, so the order of strings in a
 * shared log shows how the work interleaved. One test hands over work before the slicer is
 * initialised and checks that it runs later. The other checks custom and queued enumerators, the
 * order of passes across behaviours, and ClearAllToSlice dropping pending work.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelraDexExample;
using UnityEngine;
using Xunit;

namespace MelraDex.Tests
{
    public class SlicerTest : LoadingTest
    {
        /// <summary>
        /// log has to be assigned before the slicer calls either pass.
        /// </summary>
        public class Sliced : SlicedBehaviour
        {
            public List<string> log;

            public override void OnSliceFirstPass()
            {
                log.Add(name + " first");
            }

            public override void OnSliceSecondPass()
            {
                log.Add(name + " second");
            }
        }

        /// <summary>
        /// With count 3 this logs name0, name1 and name2, one per resumption, then "name end" after
        /// the third yield, so four entries in all.
        /// </summary>
        static IEnumerator Steps(List<string> log, string name, int count)
        {
            for (int i = 0; i < count; i++)
            {
                log.Add(name + i);
                yield return null;
            }
            log.Add(name + " end");
        }

        [Fact]
        public void WorkGivenBeforeTheSlicerIsReadyRunsOnceItIs()
        {
            // Not Boot: the work must be given while the slicer that the Tool scene wakes is not ready yet.
            GameHost.Start();
            // Only waits until the slicer object exists; it is not initialised yet.
            Step(() => MagicSlicer.singletonNoGet != null);
            var log = new List<string>();
            MagicSlicer.ExecuteWhenPossible(Steps(log, "custom", 1));
            MagicSlicer.ExecuteWhenPossible(Steps(log, "scene", 1), 0, sceneLoad: true);
            MagicSlicer.ExecuteWhenReady(() => log.Add("ready"));
            EngineHost.Step();
            // After a step the slicer is there but IsInit is still false and the log is empty, so
            // all three pieces of work are held.
            Assert.False(MagicSlicer.singleton.IsInit);
            Assert.Empty(log);

            Step(() => log.Contains("custom end") && log.Contains("scene end"));
            // The ready callback runs before any entry from either enumerator.
            Assert.Equal("ready", log[0]);
            MagicSlicer.ExecuteWhenReady(() => log.Add("now"));
            // No frame is stepped, so once the slicer is ready the callback runs inside the
            // ExecuteWhenReady call itself.
            Assert.Equal("now", log[^1]);
        }

        [Fact]
        public void SlicedWorkRunsOverFramesInPassesUntilCleared()
        {
            Boot(autoCreateDefaultPools: true);
            var log = new List<string>();
            var queued = new MagicEnumerator(Steps(log, "queued", 3));
            MagicSlicer.AddCustom(Steps(log, "custom", 3));
            MagicSlicer.Queue(queued);
            EngineHost.Step();
            // After one step neither piece of work has finished, so it spans frames.
            Assert.DoesNotContain("custom end", log);
            Assert.False(queued.Ended);
            Step(() => log.Contains("custom end") && queued.Ended);
            // Entries are filtered by prefix because queued entries interleave with the custom
            // ones.
            Assert.Equal(new[] { "custom0", "custom1", "custom2", "custom end" }, log.FindAll(s => s.StartsWith("custom")));
            Assert.Contains("queued end", log);

            log.Clear();
            var names = new[] { "A", "B", "C", "D", "E", "F" };
            foreach (var name in names)
            {
                new GameObject(name).AddComponent<Sliced>().log = log;
            }
            // Six objects with two passes each give 12 entries: every first pass in creation
            // order, then every second pass.
            Step(() => log.Count == 12);
            Assert.Equal(names.Select(n => n + " first").Concat(names.Select(n => n + " second")), log);

            log.Clear();
            new GameObject("G").AddComponent<Sliced>().log = log;
            MagicSlicer.AddCustom(Steps(log, "dropped", 1));
            // Drops G's pending passes and the custom enumerator, so ten more steps log nothing.
            MagicSlicer.ClearAllToSlice();
            for (int i = 0; i < 10; i++)
            {
                EngineHost.Step();
            }
            Assert.Empty(log);
        }
    }
}
