/*
 * End-to-end tests that drive a player scene through links to locally served media. They check
 * which texture or log text appears, how images and GIFs are timed, how failures fall back to the
 * alternate link or end in the error state, and what stopping, skipping or quitting cleans up.
 * Each test builds a fresh scene with NewScene or IdleScene and steps it by frames through the
 * Act, Until and Shows helpers. Media URLs come from the loopback server that TestMedia starts on
 * first use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using static UniVideo.Tests.TestMedia;

namespace UniVideo.Tests
{
    public class MediaTests
    {
        /// <summary>
        /// Folder whose existence the GIF tests check: present while a GIF plays, and gone once
        /// something else plays or playback is stopped or skipped.
        /// </summary>
        private static readonly string GifCache = Path.Combine(Application.temporaryCachePath, "UniVideoPlayer/GifCache");

        static MediaTests()
        {
            // Reading Base first runs TestMedia's static constructor, which starts the server. The
            // variable is set in this process, so child processes started later, such as yt-dlp,
            // inherit it.
            Environment.SetEnvironmentVariable("YTDLP_MEDIA_BASE", Base);
        }

        [Fact]
        public void StreamingSiteLink_ResolvedByYtdlpAndPlayed()
        {
            // The assertions expect this watch link, passed through the configured yt-dlp, to end
            // up as the server's narrow.mp4, played by the AVPro backend.
            var scene = NewScene("https://www.youtube.com/watch?v=narrow&t=3");

            Assert.True(scene.Shows("narrow.mp4"));
            Assert.Equal(Url("narrow.mp4"), scene.player.avProVideoPlayer.MediaPath.Path);
        }

        [Fact]
        public void Image_ShownLetterboxedForItsDuration_PauseHolds_SeekSetsWhatIsLeft()
        {
            var scene = NewScene(Url("still.png"));
            Assert.True(scene.Shows("still.png"));
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit");
            // still.png is 400x100, four times as wide as it is tall. Filling the width of a 16:9
            // area leaves it 1/2.25 of the height, so the vertical scale is 2.25 and an offset of
            // -(2.25 - 1) / 2 = -0.625 centres it.
            Assert.Equal(new Vector4(1f, 2.25f, 0f, -0.625f), scene.ScaleOffset());

            scene.Act("click pause");
            // While paused, the countdown must not move over half a second of frames.
            float held = scene.player.imageCountdown;
            scene.Frames(0.5f);
            Assert.Equal(held, scene.player.imageCountdown);

            scene.Frames(0.4f);
            // Seeking to a quarter of the 2 s image duration set in NewScene leaves 1.5 s. The
            // frame Act runs after the play click takes a little off, hence the range 1.4 to 1.5.
            scene.Act("slide seek 0.25", "click play");
            Assert.InRange(scene.player.imageCountdown, 1.4f, 1.5f);
            // 1.7 s covers the 1.5 s left plus a few frames; narrow.mp4, queued earlier, follows.
            Assert.True(scene.Until(() => scene.Shown() != "still.png", 1.7f));
            Assert.True(scene.Shows("narrow.mp4"));
        }

        [Fact]
        public void Gif_FramesByDelays_CacheRemovedAtEnd()
        {
            var scene = NewScene(Url("anim.gif"));
            Assert.True(scene.Shows("frame_0001.png"));
            // The first frame keeps the 120x160 size the GIF was made with in TestMedia.
            Assert.Equal((120, 160), (scene.globalTexture.shownTexture.width, scene.globalTexture.shownTexture.height));
            Assert.True(Directory.Exists(GifCache));

            // Delays are 0.2 s; at 0.15 s a frame the leftover time is kept: 0.033+0.15 stays,
            // then 0.333, 0.283 and 0.233 each advance.
            scene.frameSeconds = 0.15f;
            scene.Frames(0.6f);
            Assert.Equal("frame_0004.png", scene.Shown());

            scene.frameSeconds = 1f / 30f;
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit");
            Assert.True(scene.Shows("narrow.mp4"));
            // Once the next item plays, the folder of extracted frames must already be gone.
            Assert.False(Directory.Exists(GifCache));
        }

        [Theory]
        [InlineData("stop")]
        [InlineData("skip")]
        public void Gif_StopOrSkip_RemovesCache(string button)
        {
            var scene = NewScene(Url("anim.gif"));
            Assert.True(scene.Shows("frame_0001.png"));

            // The single frame Act runs after stop or skip is enough for the cache folder to be
            // removed.
            scene.Act("click " + button);
            Assert.False(Directory.Exists(GifCache));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Audio_ShowsAudioTexture_ThenNextAfterItsEnd(bool avPro)
        {
            var scene = NewScene(Url("tone.wav"), avPro: avPro);
            // The 1.5 s tone is expected to show its end time as 0:00:01, with the placeholder
            // texture named audio only shown meanwhile.
            Assert.True(scene.Until(() => scene.player.endTimeText.text == "0:00:01"));
            Assert.Equal("audio only", scene.Shown());
            // narrow.mp4 is queued behind the tone and must start once the tone ends.
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit");

            Assert.True(scene.Shows("narrow.mp4"));
        }

        [Theory]
        [InlineData("tone.wav?type=audio/wave", 1.5f)]
        [InlineData("tone.mp3?type=audio/mpeg", 1.5f)]
        [InlineData("tone.wav?type=audio/ogg", 0f)]
        public void AudioMimeType_PicksTheDecoder(string file, float length)
        {
            var scene = NewScene(Url(file), avPro: false);

            // The wait ends when the clip plays or when the failed entry has left the queue, so a
            // case that never plays still finishes.
            Assert.True(scene.Until(() => scene.player.playerStarted && (scene.player.vpAudioSource.isPlaying || scene.queue.items.Count == 0)));
            // WAV bytes labelled audio/ogg are expected to give no clip, hence length 0. Equal
            // with precision 1 rounds both values to one decimal place, so a length of 1.46 still
            // matches 1.5.
            Assert.Equal(length, scene.player.vpAudioSource.clip?.length ?? 0f, 1);
        }

        /// <summary>
        /// Each link fails in a different way: a 404, no Content-Type, a text type, a video or GIF
        /// type over bytes that are not media, a GIF whose HEAD works but whose GET gives 404, and
        /// a streaming-site address that is not a video page. The mislabelled text is tried on both
        /// backends. Each case must fall back to the alternate narrow.mp4.
        /// </summary>
        [Theory]
        [InlineData("missing.mp4", true)]
        [InlineData("wide.mp4?type=none", true)]
        [InlineData("note.txt", true)]
        [InlineData("note.txt?type=video/mp4", true)]
        [InlineData("note.txt?type=video/mp4", false)]
        [InlineData("note.txt?type=image/gif", true)]
        [InlineData("anim.gif?fail=get", true)]
        [InlineData("https://www.youtube.com/", true)]
        public void Failure_TriesAlternateLink(string link, bool avPro)
        {
            var scene = IdleScene(avPro);
            // Relative names become server URLs, while the absolute streaming-site link is typed
            // as it stands.
            scene.Act("type url " + (link.StartsWith("http") ? link : Url(link)), "click alt-url",
                "type alt-url " + Url("narrow.mp4"), "click send");

            Assert.True(scene.Shows("narrow.mp4"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BackendError_ShowsLinkButtonAgain_ThenTypedLinkPlays(bool avPro)
        {
            var scene = IdleScene(avPro);
            scene.Act("type url " + Url("note.txt?type=video/mp4"), "submit");
            // Text served as video/mp4 is expected to fail in the backend and end with the error
            // texture shown and the link button visible again.
            Assert.True(scene.Until(() => scene.buttons["url"].gameObject.activeSelf && scene.Shown() == "error"));

            // The failed entry stays at the queue's head until skipped.
            scene.Act("click skip", "click url", "type url " + Url("narrow.mp4"), "submit");
            Assert.True(scene.Shows("narrow.mp4"));
        }

        [Fact]
        public void StalledServer_LinkCheckGivesUp_ThenAlternatePlays()
        {
            // Takes the connection but never answers.
            var stalled = new TcpListener(IPAddress.Loopback, 0);
            // The listener is started but never accepts, so the system still completes connections
            // into its backlog: the request connects and then waits for ever.
            stalled.Start();
            var scene = IdleScene();
            scene.Act($"type url http://127.0.0.1:{((IPEndPoint)stalled.LocalEndpoint).Port}/slow.mp4", "click alt-url",
                "type alt-url " + Url("narrow.mp4"));

            // Running the click on a worker means a blocking send can only fail the 60 s wait, not
            // hang the test. Because the send must return within that time, the link check has to
            // give up on the silent server.
            var sent = Task.Run(() => scene.Act("click send"));
            Assert.True(sent.Wait(TimeSpan.FromSeconds(60)));
            Assert.True(scene.Shows("narrow.mp4"));
            stalled.Stop();
        }

        [Fact]
        public void AlternateLink_TriedOnlyOnce_ThenErrorUntilNextLink()
        {
            // Both the link and its alternate are missing. The alternate is tried once, and then
            // the entry stays in the error state.
            var scene = NewScene(Url("missing.mp4"), Url("missing2.mp4"));
            Assert.True(scene.Until(() => scene.player.logText.text == "Error!" && scene.Shown() == "error" &&
                                          scene.buttons["url"].gameObject.activeSelf));

            // A new entry brings its own alternate, which is tried afresh.
            scene.Act("click skip", "click url", "type url " + Url("missing3.mp4"), "click alt-url", "type alt-url " + Url("narrow.mp4"), "click send");
            Assert.True(scene.Shows("narrow.mp4"));
        }

        [Theory]
        [InlineData("anim.gif", "GIF")]
        [InlineData("still.png", "Image")]
        [InlineData("tone.wav?type=application/ogg", "Audio")]
        [InlineData("wide.mp4?type=video/x-anything", "Video")]
        [InlineData("wide.mp4?type=text/html", "Unsupported file type! text/html")]
        public void ContentType_PicksTheHandler(string file, string log)
        {
            var scene = IdleScene();
            scene.Act("type url " + Url(file));

            // Submit must be accepted. The log then names the handler picked from the
            // Content-Type: application/ogg gives Audio, and text/html is rejected with its type
            // shown.
            Assert.Null(scene.Do("submit"));
            Assert.True(scene.Until(() => scene.player.logText.text == log));
        }

        [Fact]
        public void Quit_KillsRunningYtdlp_AndFreesGifFrames()
        {
            string slow = Path.Combine(Folder, "slow-yt-dlp");
            // A script that only sleeps for 30 s takes yt-dlp's place. Mode 0b111_101_101 is
            // rwxr-xr-x, so it can be run.
            File.WriteAllText(slow, "#!/bin/sh\nsleep 30\n");
            File.SetUnixFileMode(slow, (UnixFileMode)0b111_101_101);
            var scene = NewScene(Url("anim.gif"));
            Assert.True(scene.Shows("frame_0001.png"));
            scene.player.ytdlpLocation = slow;
            // Skipping the GIF moves on to the short link, which starts the slow script, so
            // quitting happens while that script still runs.
            scene.Act("click url", "type url https://youtu.be/narrow", "submit", "click skip");
            scene.Act("quit");

            // ytdlpProcess is private, so it is read by reflection; if the field is renamed,
            // GetField gives null and this line throws.
            var process = (Process)typeof(Pribevia.UniVideo.UniVideo).GetField("ytdlpProcess", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.player);
            // Exiting within 10 s, well before the 30 s sleep ends, shows that quitting killed the
            // process.
            Assert.True(process.WaitForExit(10000));
            Assert.Null(scene.player.gifFrames);
        }
    }
}
