/*
 * Runs a small UdonSharp-style script in a console loop. Main creates a Blinker, sets two of its
 * fields by name and sends it an event, then steps EngineLoop through a fixed number of 0.1 s
 * frames before quitting. Blinker's Start schedules a half-second Blink and a LateCheck three
 * frames later, and both stamp their logs with Program's static frame and seconds counters.
 */
using System;
using UnityEngine;
using UnityUdonTL.UdonSharp;

namespace UdonExample
{
    /// <summary>
    /// An UdonSharp-style script: a callback-backed field, a plain field, an event that repeats by
    /// queuing itself again, and one delayed by frames in LateUpdate.
    /// </summary>
    public class Blinker : UdonSharpBehaviour
    {
        /// <summary>
        /// FieldChangeCallback ties this field to Brightness, so Main's SetProgramVariable with 0.8
        /// runs the setter, which logs the old and new values.
        /// </summary>
        [FieldChangeCallback(nameof(Brightness))]
        public float brightness;

        /// <summary>
        /// With no callback, SetProgramVariable writes this directly, so Main's 10 is kept and the
        /// first Blink logs #11.
        /// </summary>
        public int blinks;

        public float Brightness
        {
            get => brightness;
            set
            {
                Debug.Log($"  Brightness callback: {brightness} -> {value}");
                brightness = value;
            }
        }

        private void Start()
        {
            SendCustomEventDelayedSeconds(nameof(Blink), 0.5f);
            SendCustomEventDelayedFrames(nameof(LateCheck), 3, EventTiming.LateUpdate);
        }

        public void Hello()
        {
            Debug.Log($"  Hello from {GetUdonTypeName()}");
        }

        public void Blink()
        {
            blinks++;
            Debug.Log($"frame {Program.frame}, {Program.seconds:0.0} s: Blink #{blinks}");
            // Queues itself again, so Blink repeats every 0.5 s, about every fifth 0.1 s frame,
            // until the loop ends.
            SendCustomEventDelayedSeconds(nameof(Blink), 0.5f);
        }

        public void LateCheck()
        {
            Debug.Log($"frame {Program.frame}, {Program.seconds:0.0} s: LateCheck in LateUpdate");
        }
    }

    public static class Program
    {
        public static int frame;
        public static float seconds;

        public static void Main(string[] args)
        {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 20;
            var blinker = new GameObject("Blinker").AddComponent<Blinker>();

            Debug.Log("SetProgramVariable(\"brightness\", 0.8f):");
            blinker.SetProgramVariable("brightness", 0.8f);
            Debug.Log("SetProgramVariable(\"blinks\", 10):");
            blinker.SetProgramVariable("blinks", 10);
            Debug.Log($"  brightness = {blinker.GetProgramVariable("brightness")}, blinks = {blinker.GetProgramVariable("blinks")}");
            Debug.Log("SendCustomEvent(\"Hello\"):");
            blinker.SendCustomEvent("Hello");

            Debug.Log($"Running {frames} frames of 0.1 s:");
            for (frame = 1; frame <= frames; frame++)
            {
                seconds += 0.1f;
                EngineLoop.Frame(0.1f);
            }

            EngineLoop.Quit();
        }
    }
}
