/*
 * Tests an emulation of UdonSharpBehaviour using a small script class whose event methods append
 * their own names to a list, so a test can read back which events ran. Each test gets a fresh
 * script from NewScript, which clears the static EngineLoop first so delayed events queued by an
 * earlier test cannot fire. Parallel test runs are turned off so tests never step that shared loop
 * at the same time. RunFrames steps the loop frame by frame and tags each newly fired event with
 * the 1-based frame it fired in.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityUdonTL.UdonSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniVideo.Tests
{
    public class UdonScript : UdonSharpBehaviour
    {
        /// <summary>
        /// SetProgramVariable("level") goes through the Level property, not the field. The test
        /// expects levelSetTo to become 7 while level stays 0, because the setter never writes
        /// level.
        /// </summary>
        [FieldChangeCallback(nameof(Level))]
        public int level;
        /// <summary>
        /// This field has no callback, so the test expects SetProgramVariable to write it directly
        /// and GetProgramVariable to read it back, even though it is private.
        /// </summary>
        private string label = "start";
        public readonly List<string> fired = new List<string>();
        public int levelSetTo = -1;
        public int repeats;

        private int Level { get => level; set => levelSetTo = value; }

        public void Ping() => fired.Add("Ping");
        public void Pong() => fired.Add("Pong");
        /// <summary>
        /// SendCustomEvent is expected to ignore this method because it takes a parameter, and to
        /// ignore Hidden because it is private.
        /// </summary>
        public void WithArgument(int value) => fired.Add("WithArgument");
        private void Hidden() => fired.Add("Hidden");

        public void Repeat()
        {
            fired.Add("Repeat");
            // The pre-increment makes Repeat run three times in all: repeats becomes 1 and
            // requeues, then 2 and requeues, then 3 and stops. In
            // DelayedEvents_FireWhenCounted_AndRepeat this gives Repeat@4, @6 and @8.
            if (++repeats < 3)
                SendCustomEventDelayedFrames(nameof(Repeat), 0);
        }
    }

    public class UdonSharpBehaviourTests
    {
        private static UdonScript NewScript()
        {
            // Clearing the loop before creating the component drops delayed events left by earlier
            // tests, which would otherwise fire into this test's frames.
            EngineLoop.Clear();
            return new GameObject("Udon").AddComponent<UdonScript>();
        }

        /// <summary>Runs frames and returns the frame (1-based) each event fired in.</summary>
        private static List<string> RunFrames(UdonScript script, int frames, float deltaTime = 0.1f)
        {
            var log = new List<string>();
            for (int frame = 1; frame <= frames; frame++)
            {
                // Only names added after this index are logged, so each entry gets the frame it
                // actually fired in.
                int before = script.fired.Count;
                EngineLoop.Frame(deltaTime);
                for (int i = before; i < script.fired.Count; i++)
                    log.Add(script.fired[i] + "@" + frame);
            }

            return log;
        }

        [Fact]
        public void ProgramVariables_GoThroughCallbackOrField()
        {
            var script = NewScript();
            script.SetProgramVariable("level", 7);
            script.SetProgramVariable("label", "set");

            Assert.Equal(7, script.levelSetTo);
            Assert.Equal(0, script.level);
            Assert.Equal("set", script.GetProgramVariable("label"));
        }

        [Fact]
        public void MissingField_ReadsNull_AndSetIsIgnored()
        {
            var script = NewScript();
            script.SetProgramVariable("nothing", 3);

            Assert.Null(script.GetProgramVariable("nothing"));
        }

        [Fact]
        public void DelayedEvents_FireWhenCounted_AndRepeat()
        {
            var script = NewScript();
            // A 0-frame delay is expected to skip the first frame and fire on frame 2. The 2-frame
            // LateUpdate delay fires on frame 3.
            script.SendCustomEventDelayedFrames(nameof(UdonScript.Ping), 0);
            script.SendCustomEventDelayedFrames(nameof(UdonScript.Pong), 2, UdonSharpBehaviour.EventTiming.LateUpdate);
            script.SendCustomEventDelayedSeconds(nameof(UdonScript.Repeat), 0.25f);

            // Seconds count down by frame time: 0.25 -> 0.15 -> 0.05 -> -0.05, firing on the fourth frame;
            // the event then queues itself with 0 frames, firing on the second Update after.
            Assert.Equal(new[] { "Ping@2", "Pong@3", "Repeat@4", "Repeat@6", "Repeat@8" }, RunFrames(script, 10));
        }

        [Fact]
        public void ZeroSecondsWaitsOneUpdate_AndStacksAreKeptApart()
        {
            var script = NewScript();
            // A zero-second delay still waits an Update. Both copies fire on frame 2 and both are
            // logged, so equal event names on different timings are not merged.
            script.SendCustomEventDelayedSeconds(nameof(UdonScript.Ping), 0f);
            script.SendCustomEventDelayedSeconds(nameof(UdonScript.Ping), 0f, UdonSharpBehaviour.EventTiming.LateUpdate);

            Assert.Equal(new[] { "Ping@2", "Ping@2" }, RunFrames(script, 3));
        }

        [Fact]
        public void OnlyPublicParameterlessMethodsAreEvents()
        {
            var script = NewScript();
            script.SendCustomEvent("Hidden");
            script.SendCustomEvent("WithArgument");
            script.SendCustomEvent("Unknown");
            script.SendCustomEvent("Ping");

            Assert.Equal(new[] { "Ping" }, script.fired);
        }

        [Fact]
        public void UdonTypeName_IsTheClassName()
        {
            // The expected name is the bare class name, with no namespace.
            Assert.Equal("UdonScript", NewScript().GetUdonTypeName());
        }
    }
}
