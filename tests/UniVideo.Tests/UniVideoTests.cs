/*
 * Scenario tests for the video player scene built by TestMedia. They drive the scene with action
 * strings such as "click x", "type field text", "slide name value", "pick dropdown option" and
 * "submit", then step frames. Results are checked against the shown media, queue items, widget
 * states and global shader values. Playlist files written through Write are tab-separated lines of
 * main URL, alt URL and title. The expected values below also show that the wide.mp4 clip is 2 s
 * long.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static UniVideo.Tests.TestMedia;

namespace UniVideo.Tests
{
    public class UniVideoTests
    {
        [Fact]
        public void DefaultLink_QueuedAndPlayedAfterStartDelay()
        {
            var scene = NewScene(Url("wide.mp4"), title: "Wide");
            // After 0.8 s the default link is not queued yet. Only the later Shows check finds it
            // queued and playing with its title.
            scene.Frames(0.8f);
            Assert.Empty(scene.queue.items);

            Assert.True(scene.Shows("wide.mp4"));
            Assert.Equal("Wide", scene.player.logText.text);
            Assert.Equal("Wide", scene.queue.items.Single().titleText.text);
        }

        [Fact]
        public void PlaylistDefaultLink_LoadsAndPlays()
        {
            // The empty middle field leaves the first line without an alt URL. The blank line
            // yields no entry. The second line has no title, so its queue entry is expected to
            // show the URL itself.
            string list = Write("start.playlist", $"{Url("narrow.mp4")}\t\tNarrow\n\n{Url("wide.mp4")}\n");
            var scene = NewScene(list);

            Assert.True(scene.Shows("narrow.mp4"));
            Assert.Equal(new[] { "Narrow", Url("wide.mp4") }, scene.queue.items.Select(i => i.titleText.text));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PlaylistInProjectOrRemote_EmptyDefaultPlaysWhatIsQueued(bool remote)
        {
            // Here the second column is an alt URL; the test expects it on the first queue item's
            // altUrl.
            string list = Write("modes.playlist", $"{Url("narrow.mp4")}\t{Url("wide.mp4")}\tFirst\n{Url("wide.mp4")}\n");
            var scene = remote
                ? NewScene(playlistUrl: list)
                : NewScene(playlistFile: System.IO.Path.Combine(Folder, "modes.playlist"));

            Assert.True(scene.Shows("narrow.mp4"));
            Assert.Equal(2, scene.queue.items.Count);
            Assert.Equal(Url("wide.mp4"), scene.queue.items[0].altUrl);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DirectVideo_PlaysThenEndAdvancesQueue(bool avPro)
        {
            var scene = NewScene(Url("narrow.mp4"), avPro: avPro);
            Assert.True(scene.Shows("narrow.mp4"));
            // Submitting while narrow.mp4 plays queues wide.mp4 behind it instead of interrupting
            // it.
            scene.Act("click url", "type url " + Url("wide.mp4"), "submit");

            Assert.Equal(new Vector4(1, 1, 0, 0), scene.ScaleOffset());
            // After the end-time label reads one second, each clip's end drops it from the queue
            // head. The next entry then plays, and once the queue is empty the standby texture
            // shows.
            Assert.True(scene.Until(() => scene.player.endTimeText.text == "0:00:01"));
            Assert.True(scene.Shows("wide.mp4"));
            Assert.Single(scene.queue.items);
            Assert.True(scene.Shows("standby"));
            Assert.Empty(scene.queue.items);
        }

        [Fact]
        public void Transport_PauseSeekSpeedLoopVolume()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));

            scene.Act("click pause");
            double paused = scene.MediaTime();
            scene.Frames(0.3f);
            // While paused, 0.3 s of frames must not move media time.
            Assert.Equal(paused, scene.MediaTime());
            Assert.False(scene.buttons["pause"].gameObject.activeSelf);

            scene.Act("click play", "slide seek 0.5");
            // Seeking to 0.5 on the 2 s clip lands between 1.0 and 1.1 s.
            Assert.InRange(scene.MediaTime(), 1.0, 1.1);

            scene.Act("slide speed 2");
            double before = scene.MediaTime();
            scene.Frames(0.3f);
            // At speed 2, 0.3 s of frames advance media time by about 0.6 s.
            Assert.InRange(scene.MediaTime() - before, 0.55, 0.65);
            scene.Act("click reset-speed");
            Assert.Equal(1f, scene.player.avProVideoPlayer.Control.GetPlaybackRate());

            scene.Act("click loop");
            // With looping on, 1.5 s more runs past the clip's end, yet the same video stays shown
            // and its queue entry is not removed.
            scene.Frames(1.5f);
            Assert.Equal("wide.mp4", scene.Shown());
            Assert.Single(scene.queue.items);
            Assert.Equal("loop", scene.player.loopIcon.sprite.name);

            scene.Act("slide volume 0.3");
            Assert.Equal(0.3f, scene.player.avProVideoPlayer.AudioVolume);
            Assert.Equal("low", scene.player.volumeIcon.sprite.name);
        }

        [Fact]
        public void Stop_DropsHeadAndShowsStandby()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit");

            // Stop removes the playing head entry but keeps the later entry queued and idle.
            scene.Act("click stop");
            Assert.True(scene.Shows("standby"));
            Assert.Equal(Url("narrow.mp4"), scene.queue.items.Single().mainUrl);
        }

        [Fact]
        public void Reload_ResumesAtSavedTimeOnceStarted()
        {
            var scene = NewScene(Url("wide.mp4"), avPro: false);
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("slide seek 0.6");
            scene.Frames(0.4f);

            scene.Act("click reload");
            double saved = scene.SavedTime();
            Assert.True(scene.Until(() => scene.player.unityVideoPlayer.prepared));
            Assert.True(scene.Until(() => scene.MediaTime() > 0));
            // Seeking to 0.6 of 2 s gives 1.2 s, and 0.4 s more play gives about 1.6 s. The saved
            // time must fall in that span, and playback must resume within 0.1 s of it.
            Assert.InRange(saved, 1.19, 1.7);
            Assert.InRange(scene.MediaTime(), saved - 0.001, saved + 0.1);
        }

        [Fact]
        public void Skip_OnPlayingVideo_SeeksToEndAndNextPlays()
        {
            var scene = NewScene(Url("wide.mp4"), avPro: false);
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit");

            // Do returns null for this action, unlike the non-null result when typing into the
            // hidden title field. Skip is expected to jump media time to the 2 s end.
            Assert.Null(scene.Do("click skip"));
            Assert.Equal(2.0, scene.MediaTime(), 3);
            Assert.True(scene.Shows("narrow.mp4"));
        }

        [Fact]
        public void Lock_ControlsDoNothing_SlidersAndDropdownsSnapBack()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));

            // While locked, every action is expected to have no effect. Sliders return to 1, the
            // 3D dropdown to index 0, the backend caption to AVPro, and m30 of _Udon_VideoData
            // stays 0.
            scene.Act("click lock", "click pause", "slide speed 2", "slide volume 0.2", "pick 3d Over Under", "pick backend Unity Video");
            Assert.Equal("locked", scene.player.lockIcon.sprite.name);
            Assert.True(scene.buttons["pause"].gameObject.activeSelf);
            Assert.Equal(1f, scene.player.speedSlider.value);
            Assert.Equal(1f, scene.player.volumeSlider.value);
            Assert.Equal(0, scene.dropdowns["3d"].value);
            Assert.Equal("AVPro", scene.dropdowns["backend"].captionText.text);
            Assert.Equal(0, Shader.GetGlobalMatrix("_Udon_VideoData").m30);

            scene.Act("click lock", "click pause");
            Assert.False(scene.buttons["pause"].gameObject.activeSelf);
        }

        [Fact]
        public void LinkEntry_SendShownWithText_QueuesWithAltAndTitle()
        {
            var scene = IdleScene();
            // Before the URL field is opened, typing a title gives a non-null result from Do.
            Assert.NotNull(scene.Do("type title x"));

            Assert.False(scene.buttons["send"].gameObject.activeSelf);
            // The send button appears only once URL text has been typed.
            scene.Act("type url " + Url("wide.mp4"));
            Assert.True(scene.buttons["send"].gameObject.activeSelf);
            scene.Act("click alt-url", "type alt-url " + Url("narrow.mp4"), "click title", "type title Typed", "click send");

            var item = scene.queue.items.Single();
            Assert.Equal((Url("wide.mp4"), Url("narrow.mp4"), "Typed"), (item.mainUrl, item.altUrl, item.title));
            Assert.False(scene.fields["url"].gameObject.activeSelf);
            Assert.False(scene.buttons["send"].gameObject.activeSelf);
            Assert.True(scene.Shows("wide.mp4"));
        }

        [Fact]
        public void LinkEntry_WithoutQueue_PlaysAtOnce()
        {
            var scene = IdleScene();
            // With no queue component, a submitted link is expected to play straight away.
            scene.player.queue = null;

            scene.Act("type url " + Url("narrow.mp4"), "submit");
            Assert.True(scene.Shows("narrow.mp4"));
        }

        [Fact]
        public void TypedPlaylistLink_StartsWhenIdle()
        {
            string list = Write("typed.playlist", $"{Url("narrow.mp4")}\n{Url("wide.mp4")}\n");
            var scene = IdleScene();
            scene.Act("type url " + list);
            Assert.Null(scene.Do("submit"));
            Assert.Equal("Playlist Loaded", scene.player.logText.text);
            Assert.True(scene.Shows("narrow.mp4"));
            Assert.Equal(2, scene.queue.items.Count);
        }

        [Fact]
        public void BackendSwitch_ContinuesAtSameTime()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("slide seek 0.5");
            scene.Frames(0.4f);

            scene.Act("pick backend Unity Video");
            // The saved time is taken right after the switch: seek 0.5 gives 1.0 s, plus 0.4 s of
            // play, so it falls between 0.99 and 1.5.
            double saved = scene.SavedTime();
            Assert.Equal("Unity Video", scene.dropdowns["backend"].captionText.text);
            Assert.False(scene.player.avProVideoPlayer.enabled);
            Assert.True(scene.Until(() => scene.player.unityVideoPlayer.time > 0));
            Assert.InRange(saved, 0.99, 1.5);
            Assert.InRange(scene.player.unityVideoPlayer.time, saved - 0.001, saved + 0.1);
            Assert.True(scene.Shows("wide.mp4", 0.2f));
        }

        [Fact]
        public void SwitchWhileNextEntryLoads_PlaysItFromItsStart()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit");
            // Waiting until one item remains means wide.mp4 has finished and narrow.mp4 is loading
            // when the backend changes. It must then start from 0, not from a saved time.
            Assert.True(scene.Until(() => scene.queue.items.Count == 1));

            scene.Act("pick backend Unity Video");
            Assert.True(scene.Shows("narrow.mp4"));
            Assert.InRange(scene.MediaTime(), 0, 0.2);
            Assert.Single(scene.queue.items);
        }

        [Fact]
        public void SwitchAfterStop_KeepsQueueAndStaysStopped()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit", "click stop");

            scene.Act("pick backend Unity Video");
            // The URL button coming back marks the switched backend as ready. The queue and the
            // stopped standby state must survive the switch.
            Assert.True(scene.Until(() => scene.buttons["url"].gameObject.activeSelf));
            Assert.True(scene.Shows("standby"));
            Assert.Equal(Url("narrow.mp4"), scene.queue.items.Single().mainUrl);
            Assert.True(scene.buttons["play"].gameObject.activeSelf);
        }

        [Fact]
        public void SwitchWhileImageShows_ThenQueuedVideoPlaysFromItsStart()
        {
            var scene = NewScene(Url("narrow.mp4"));
            Assert.True(scene.Shows("narrow.mp4"));
            scene.Act("click url", "type url " + Url("still.png"), "submit", "click url", "type url " + Url("wide.mp4"), "submit");
            Assert.True(scene.Shows("still.png"));
            // The switch happens 0.9 s into the still image. The queued video must still start
            // near 0.
            scene.Frames(0.9f);

            scene.Act("pick backend Unity Video");
            Assert.True(scene.Shows("wide.mp4"));
            Assert.InRange(scene.MediaTime(), 0, 0.2);
        }

        [Fact]
        public void SwitchWhilePaused_ShowsPlay_ThenGoesOnFromSavedTime()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("slide seek 0.25", "click pause");
            scene.Frames(0.4f);

            scene.Act("pick backend Unity Video");
            double saved = scene.SavedTime();
            Assert.True(scene.Until(() => scene.buttons["url"].gameObject.activeSelf));
            scene.Act("click play");
            scene.Frames(0.3f);
            // After the switch, Play resumes from the saved time: 0.3 s of frames later, media
            // time is 0.25 to 0.4 s past it.
            Assert.InRange(scene.MediaTime(), saved + 0.25, saved + 0.4);
        }

        [Fact]
        public void Mode3DAndWidth_EncodeM30WithSignForFullWidth()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));

            scene.Act("pick 3d Over Under Swapped");
            // m30 holds the 3D mode index: 4 for Over Under Swapped. Full width negates it to -4,
            // and No 3D resets it to 0.
            Assert.Equal(4, Shader.GetGlobalMatrix("_Udon_VideoData").m30);
            Assert.Equal("Over Under Swapped", scene.dropdowns["3d"].captionText.text);
            scene.Act("click 3d-width");
            Assert.Equal(-4, Shader.GetGlobalMatrix("_Udon_VideoData").m30);
            Assert.Equal("full", scene.player._3dWidthIcon.sprite.name);
            scene.Act("pick 3d No 3D");
            Assert.Equal(0, Shader.GetGlobalMatrix("_Udon_VideoData").m30);
        }

        [Fact]
        public void AudioMode_TogglesSpatialBlendOnAllOutputs()
        {
            var scene = NewScene();
            // Each click flips spatialBlend on the Unity and both AVPro audio sources between 0
            // (headphones) and 1 (spatial).
            scene.Act("click audio-mode");
            Assert.Equal(0, scene.player.vpAudioSource.spatialBlend);
            Assert.Equal(0, scene.player.avProAudioOutputL.GetAudioSource().spatialBlend);
            Assert.Equal("headphones", scene.player.audioModeIcon.sprite.name);

            scene.Act("click audio-mode");
            Assert.Equal(1, scene.player.avProAudioOutputR.GetAudioSource().spatialBlend);
            Assert.Equal("spatial", scene.player.audioModeIcon.sprite.name);
        }

        [Theory]
        [InlineData(3200, 900, 1f, 2f, 0f, -0.5f)]
        [InlineData(1500, 1000, 1.185f, 1f, -0.093f, 0f)]
        public void ScreenOutput_LetterboxesWideAndPillarboxesNarrow(int width, int height, float sx, float sy, float ox, float oy)
        {
            var scene = NewScene();
            scene.player.standbyTexture = new Texture2D(width, height) { name = "standby" };
            Assert.True(scene.Shows("standby"));

            Assert.Same(scene.globalTexture, Shader.GetGlobalTexture("_Udon_VideoTex"));
            var so = scene.ScaleOffset();
            Assert.Equal((sx, sy, ox, oy), ((float)System.Math.Round(so.x, 3), so.y, (float)System.Math.Round(so.z, 3), so.w));
        }

        [Fact]
        public void Queue_ProgressJumpAndRemove()
        {
            var scene = NewScene(Url("wide.mp4"));
            Assert.True(scene.Shows("wide.mp4"));
            scene.Act("click url", "type url " + Url("narrow.mp4"), "submit");
            // The "?v=3" query keeps this second wide.mp4 entry apart from the first, so the later
            // Single check can name it.
            scene.Act("click url", "type url " + Url("wide.mp4") + "?v=3", "submit");
            scene.Frames(0.8f);
            Assert.InRange(scene.queue.items[0].progressSlider.value, 0.3f, 0.7f);

            // Jumping to item 2 drops the current head, leaving narrow.mp4 and the ?v=3 entry.
            scene.Act("click queue 2");
            Assert.Equal(2, scene.queue.items.Count);
            Assert.True(scene.Shows("narrow.mp4"));

            // Removing item 1, the playing head, is expected to start the next entry.
            scene.Act("click remove 1");
            Assert.Equal(Url("wide.mp4") + "?v=3", scene.queue.items.Single().mainUrl);
            Assert.True(scene.Shows("wide.mp4"));
        }

        [Fact]
        public void PersistedEntry_GoesToBackUnlessForced()
        {
            var scene = NewScene(Url("narrow.mp4"));
            Assert.True(scene.Shows("narrow.mp4"));
            scene.Act("click url", "type url " + Url("wide.mp4"), "submit", "click persist 1");

            // Finishing a persisted entry without force moves it to the back of the queue.
            // RemoveEntry with true removes it outright.
            scene.queue.FinishedCurrent(false);
            Assert.Equal(new[] { Url("wide.mp4"), Url("narrow.mp4") }, scene.queue.items.Select(i => i.mainUrl));
            scene.queue.RemoveEntry(scene.queue.items[1], true);
            Assert.Single(scene.queue.items);
        }

        [Fact]
        public void VideoSkybox_FollowsMode_AndRestores()
        {
            var scene = NewScene();
            scene.Act("click skybox", "pick 3d Side by Side Swapped");
            Assert.Equal("video skybox", RenderSettings.skybox.name);
            // The skybox material's _Layout and _SwapEyes follow the chosen 3D mode. A second
            // click restores the scene's own skybox.
            Assert.Equal((1f, 1f), (scene.skybox.skyboxMaterial.GetFloat("_Layout"), scene.skybox.skyboxMaterial.GetFloat("_SwapEyes")));

            scene.Act("click skybox");
            Assert.Equal("scene sky", RenderSettings.skybox.name);
        }
    }
}
