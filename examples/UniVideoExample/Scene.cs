/*
 * Builds and drives a console copy of the UniVideo scene. The constructor creates the UniVideo
 * object with a Unity VideoPlayer and, unless turned off, AVPro objects. It then builds the UI
 * widgets, filed by name in four dictionaries, and the queue, playlist, history and skybox
 * plugins, and runs the first 0.1 s of frames. Do finds the named widget and fires the event a
 * click, type, slide or pick would; Frames steps EngineLoop; Screen reads back texts, sprite
 * names, visible widgets and queue entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Pribevia.UniVideo;
using Pribevia.UniVideo.Plugins;
using Pribevia.UniVideo.UI;
using RenderHeads.Media.AVProVideo;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

namespace UniVideoExample
{
    /// <summary>
    /// Does Unity's part: builds in code the scene a scene file would hold, with inspector fields set
    /// as Unity's loader would, runs its frames and turns a person's actions into UI events.
    /// </summary>
    public class Scene
    {
        public UniVideo player;
        public VideoQueue queue;
        public Playlist playlist;
        public VideoSkybox skybox;
        public RenderTexture globalTexture;
        /// <summary>
        /// Keyed by the name typed after click. url, alt-url and title are also keys in fields, so
        /// click url and type url reach different widgets.
        /// </summary>
        public readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
        public readonly Dictionary<string, TMP_InputField> fields = new Dictionary<string, TMP_InputField>();
        public readonly Dictionary<string, VideoSlider> sliders = new Dictionary<string, VideoSlider>();
        public readonly Dictionary<string, Dropdown> dropdowns = new Dictionary<string, Dropdown>();
        /// <summary>
        /// Length of one simulated frame; at 1/30 s, Frames(0.1f) runs three frames.
        /// </summary>
        public float frameSeconds = 1f / 30f;
        /// <summary>
        /// Scales the real sleep after each frame: 1 sleeps (int)(1/30 × 1000) = 33 ms, and 0 or
        /// less never sleeps.
        /// </summary>
        public float realTimeFactor = 1f;

        /// <summary>
        /// Program fills these from its flags. Leaving both playlistFile and playlistUrl null means
        /// the playlist imports nothing.
        /// </summary>
        public class Options
        {
            public string url = "";
            public string altUrl = "";
            public string title = "";
            public float imageDuration = 15f;
            /// <summary>
            /// Relative to the working directory; the constructor turns it into a full path before
            /// giving it to UniVideo.
            /// </summary>
            public string ytdlp = "stubs/yt-dlp";
            public string playlistFile;
            public string playlistUrl;
            public bool avPro = true;
        }

        /// <summary>
        /// Default parent for Widget when no parent is given.
        /// </summary>
        private Transform canvas;

        public Scene(Options options)
        {
            EngineLoop.Clear();
            // Screen prints RenderSettings.skybox.name, so this name shows that the scene's own
            // sky is in place.
            RenderSettings.skybox = new Material { name = "scene sky" };
            canvas = new GameObject("Canvas", typeof(RectTransform)).transform;
            var blitNormal = NewMaterial("blit normal");
            var blitOffset = NewMaterial("blit offset");
            // Screen reads the shown texture from this one; the third argument 0 means no depth
            // buffer.
            globalTexture = new RenderTexture(1920, 1080, 0) { name = "global" };

            var root = new GameObject("UniVideo");
            // VideoPlayer, Renderer and AudioSource share one object because VideoPlayerExtended,
            // added below, finds its VideoPlayer with GetComponent on its own object.
            var vpObject = new GameObject("Unity Video", typeof(VideoPlayer), typeof(Renderer), typeof(AudioSource));
            var videoPlayer = vpObject.GetComponent<VideoPlayer>();
            vpObject.GetComponent<Renderer>().sharedMaterial = blitNormal;
            videoPlayer.targetMaterialRenderer = vpObject.GetComponent<Renderer>();
            videoPlayer.targetMaterialProperty = "_SrcTex";
            player = root.AddComponent<UniVideo>();
            player.unityVideoPlayer = vpObject.AddComponent<VideoPlayerExtended>();
            player.vpAudioSource = vpObject.GetComponent<AudioSource>();
            // With --no-avpro, UniVideo's AVPro fields stay unassigned.
            if (options.avPro)
            {
                var avObject = new GameObject("AVPro", typeof(MediaPlayer), typeof(ResolveToRenderTexture), typeof(AudioOutput));
                player.avProVideoPlayer = avObject.GetComponent<MediaPlayer>();
                player.avProRTRT = avObject.GetComponent<ResolveToRenderTexture>();
                // The resolve component reads from this MediaPlayer and writes into the same
                // blitNormal material that the Unity player feeds through _SrcTex.
                player.avProRTRT.MediaPlayer = player.avProVideoPlayer;
                player.avProRTRT.TargetMaterial = blitNormal;
                player.avProAudioOutput = avObject.GetComponent<AudioOutput>();
                player.avProAudioOutputL = new GameObject("AVPro L", typeof(AudioOutput), typeof(AudioSource)).GetComponent<AudioOutput>();
                player.avProAudioOutputR = new GameObject("AVPro R", typeof(AudioOutput), typeof(AudioSource)).GetComponent<AudioOutput>();
            }

            player.videoURL = options.url;
            player.altVideoURL = options.altUrl;
            player.videoTitle = options.title;
            player.imageDuration = options.imageDuration;
            player.ytdlpLocation = Path.GetFullPath(options.ytdlp);
            // The placeholder textures are named so that Screen's screen line shows which one is
            // displayed.
            player.standbyTexture = new Texture2D(1280, 720) { name = "standby" };
            player.videoErrorTexture = new Texture2D(1280, 720) { name = "error" };
            player.audioOnlyTexture = new Texture2D(1280, 720) { name = "audio only" };
            // Serialize finds these fields by name, including non-public ones. A wrong name gives
            // a null FieldInfo, and SetValue then throws a NullReferenceException.
            Serialize(player, "blitNormalMaterial", blitNormal);
            Serialize(player, "blitOffsetMaterial", blitOffset);
            Serialize(player, "_globalTexture", globalTexture);
            Serialize(player, "_blitTexture", new RenderTexture(1920, 1080, 0) { name = "blit" });
            Serialize(player, "_videoMat", NewMaterial("screen"));

            // Every reference is set before any frame runs, so Start methods, such as the
            // playlist's import, find them in place.
            BuildUI(options);
            BuildPlugins(options);
            // The first frame starts every component, as entering play mode does.
            Frames(0.1f);
        }

        private static Material NewMaterial(string name)
        {
            var material = new Material { name = name };
            material.SetVector("_ScaleOffset", new Vector4(1f, 1f, 0f, 0f));
            return material;
        }

        /// <summary>Sets a serialized field, private ones too, as the scene loader does.</summary>
        private static void Serialize(object target, string field, object value)
        {
            FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A string going into an enum field is parsed by member name, so "LOCAL" becomes
            // PlaylistImportMode.LOCAL; an unknown name makes Enum.Parse throw.
            info.SetValue(target, value is string text && info.FieldType.IsEnum ? Enum.Parse(info.FieldType, text) : value);
        }

        private T Widget<T>(string name, Transform parent = null) where T : Component
        {
            // Every widget carries a RectTransform, which the casts to RectTransform in BuildUI
            // and BuildPlugins rely on.
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(T));
            gameObject.transform.SetParent(parent ?? canvas);
            return gameObject.GetComponent<T>();
        }

        private GameObject NewButton(string name, Transform parent = null)
        {
            buttons[name] = Widget<Button>(name, parent);
            return buttons[name].gameObject;
        }

        private Sprite NewSprite(string name)
        {
            return new Sprite { name = name };
        }

        private Dropdown NewDropdown(string name, params string[] options)
        {
            var dropdown = Widget<Dropdown>(name);
            // UniVideoDropdownFix's Changed refreshes the caption, and Screen reads this caption
            // Text rather than the dropdown's value.
            dropdown.gameObject.AddComponent<UniVideoDropdownFix>();
            dropdown.captionText = Widget<Text>(name + " caption", dropdown.transform);
            // The backend dropdown starts with an empty option list; the 3d dropdown gets its five
            // options here.
            dropdown.AddOptions(options.Select(o => new Dropdown.OptionData(o)).ToList());
            dropdowns[name] = dropdown;
            return dropdown;
        }

        private VideoSlider NewSlider(string name, float min, float max, float value)
        {
            var slider = Widget<VideoSlider>(name);
            slider.minValue = min;
            slider.maxValue = max;
            slider.SetValueWithoutNotify(value);
            sliders[name] = slider;
            return slider;
        }

        private TMP_InputField NewField(string name)
        {
            fields[name] = Widget<TMP_InputField>(name + " field");
            // Fields start hidden. type and submit refuse a hidden field, and Screen leaves it out
            // until something activates it.
            fields[name].gameObject.SetActive(false);
            return fields[name];
        }

        private void BuildUI(Options options)
        {
            player.urlInput = NewField("url");
            player.altUrlInput = NewField("alt-url");
            player.titleInput = NewField("title");
            player.logText = Widget<TMP_Text>("log");
            player.pauseButton = NewButton("pause");
            player.playButton = NewButton("play");
            player.stopButton = NewButton("stop");
            player.reloadButton = NewButton("reload");
            player.loopButton = NewButton("loop");
            player.sendButton = NewButton("send");
            player.skipButton = NewButton("skip");
            player.lockButton = NewButton("lock");
            player.resetSpeedButton = NewButton("reset-speed");
            player.audioModeButton = NewButton("audio-mode");
            player.urlInputButton = NewButton("url");
            player.altUrlInputButton = NewButton("alt-url");
            player.titleInputButton = NewButton("title");
            player._3dWidthButton = NewButton("3d-width");
            player.lockIcon = Widget<Image>("lock icon");
            // Chained assignment: the icon starts on the same sprite object that unlockedSprite
            // holds. The loop, audio-mode and 3D width icons start the same way.
            player.lockIcon.sprite = player.unlockedSprite = NewSprite("unlocked");
            player.lockedSprite = NewSprite("locked");
            player.loadingSlider = Widget<Slider>("loading");
            player.loadingSpinner = (RectTransform)Widget<Image>("spinner").transform;
            player.loopIcon = Widget<Image>("loop icon");
            player.loopIcon.sprite = player.noLoopSprite = NewSprite("no loop");
            player.loopSprite = NewSprite("loop");
            player.volumeSlider = NewSlider("volume", 0f, 1f, 1f);
            // The volume icon gets no starting sprite, which is why Screen reads its name through
            // ?..
            player.volumeIcon = Widget<Image>("volume icon");
            player.fullVolumeSprite = NewSprite("full");
            player.medVolumeSprite = NewSprite("medium");
            player.lowVolumeSprite = NewSprite("low");
            player.muteVolumeSprite = NewSprite("mute");
            player.seekSlider = NewSlider("seek", 0f, 1f, 0f);
            player.currentTimeText = Widget<TMP_Text>("current time");
            player.endTimeText = Widget<TMP_Text>("end time");
            // Unity's Slider clamps a slide value outside 0.5 to 2 to the nearest end.
            player.speedSlider = NewSlider("speed", 0.5f, 2f, 1f);
            player.audioModeIcon = Widget<Image>("audio mode icon");
            player.audioModeIcon.sprite = player.spacialSprite = NewSprite("spatial");
            player.headphonesSprite = NewSprite("headphones");
            player.videoPlayerDropdown = NewDropdown("backend");
            // pick 3d must match one of these texts exactly.
            player._3dModeDropdown = NewDropdown("3d", "No 3D", "Side by Side", "Side by Side Swapped", "Over Under", "Over Under Swapped");
            player._3dWidthIcon = Widget<Image>("3d width icon");
            player._3dWidthIcon.sprite = player._3dWidthHalfSprite = NewSprite("half");
            player._3dWidthFullSprite = NewSprite("full");
        }

        private void BuildPlugins(Options options)
        {
            // The item prefab is kept under an inactive holder, as a prefab is outside the scene.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            // The Button on the item's root is the one click queue N invokes; the remove button is
            // a separate child.
            var itemObject = new GameObject("Queue Item", typeof(RectTransform), typeof(Button), typeof(VideoQueueItem));
            // Only the holder is inactive and the item itself stays active, so the copies
            // Instantiate places in the list container are active.
            itemObject.transform.SetParent(prefabs.transform);
            var item = itemObject.GetComponent<VideoQueueItem>();
            item.progressSlider = Widget<Slider>("progress", itemObject.transform);
            item.titleText = Widget<TMP_Text>("title", itemObject.transform);
            item.mainUrlText = Widget<TMP_Text>("main url", itemObject.transform);
            item.altUrlText = Widget<TMP_Text>("alt url", itemObject.transform);
            item.persistToggle = Widget<Toggle>("persist", itemObject.transform);
            item.removeButton = Widget<Button>("remove", itemObject.transform);

            queue = new GameObject("Queue").AddComponent<VideoQueue>();
            queue.videoPlayer = player;
            queue.itemPrefab = item;
            queue.listContainer = (RectTransform)Widget<Image>("queue list").transform;
            // Queue and player reference each other: the queue plays through player, and player
            // reaches the queue through this field.
            player.queue = queue;

            playlist = new GameObject("Playlist").AddComponent<Playlist>();
            playlist.videoPlayer = player;
            playlist.queue = queue;
            // The file is checked first, so it wins when both flags are given. With neither flag,
            // importMode keeps its NONE default.
            if (options.playlistFile != null)
            {
                // importMode is internal, so it is set by name through Serialize.
                Serialize(playlist, "importMode", "LOCAL");
                // The file is read now, while the scene is built, and a missing file makes
                // File.ReadAllText throw.
                playlist.playlistFile = new TextAsset(File.ReadAllText(options.playlistFile));
            }
            else if (options.playlistUrl != null)
            {
                Serialize(playlist, "importMode", "REMOTE");
                playlist.playlistUrl = options.playlistUrl;
            }

            player.playlist = playlist;
            player.history = new GameObject("History").AddComponent<History>();

            skybox = new GameObject("Video Skybox").AddComponent<VideoSkybox>();
            skybox.videoPlayer = player;
            skybox.skyboxMaterial = new Material { name = "video skybox" };
            // UniVideo is not given this button. Its click calls ToggleSkybox directly, and
            // registering it makes click skybox work.
            NewButton("skybox").GetComponent<Button>().onClick.AddListener(skybox.ToggleSkybox);
        }

        public void Frames(float seconds)
        {
            // Steps while more than seconds minus 1e-4 is left, the slack absorbing float
            // rounding. At 1/30 s, Frames(0.1f) runs at t = 0, 0.033 and 0.067,
            // Frames(frameSeconds) runs once, and any value up to 1e-4 runs nothing.
            for (float t = 0f; t < seconds - 1e-4f; t += frameSeconds)
            {
                EngineLoop.Frame(frameSeconds);
                if (realTimeFactor > 0f)
                    System.Threading.Thread.Sleep((int)(frameSeconds * 1000f * realTimeFactor));
            }
        }

        /// <summary>
        /// One action of a person: click NAME, click queue|remove|persist N, type FIELD TEXT,
        /// submit, slide NAME VALUE, pick NAME OPTION, wait SECONDS, quit. Returns what went wrong,
        /// or null.
        /// </summary>
        public string Do(string line)
        {
            // Splits at most twice, first into verb and rest, then rest into a first word and the
            // remainder, so values containing spaces stay whole.
            string[] words = line.Trim().Split(' ', 2);
            string verb = words[0], rest = words.Length > 1 ? words[1].Trim() : "";
            string[] args = rest.Split(' ', 2);
            switch (verb)
            {
                // The guard sends click queue, remove or persist N to a queue entry; any other
                // click falls through, and the whole rest becomes the button name.
                case "click" when args[0] == "queue" || args[0] == "remove" || args[0] == "persist":
                    // N counts from 1, as Screen numbers the queue, so click remove 1 acts on the
                    // head.
                    int index = int.Parse(args[1]) - 1;
                    if (index < 0 || index >= queue.items.Count) return "no queue entry " + args[1];
                    var entry = queue.items[index];
                    if (args[0] == "persist")
                        entry.persistToggle.isOn = !entry.persistToggle.isOn;
                    else
                        (args[0] == "queue" ? entry.GetComponent<Button>() : entry.removeButton).onClick.Invoke();
                    return null;
                case "click":
                    if (!buttons.TryGetValue(rest, out var button)) return "no button " + rest;
                    if (!button.gameObject.activeInHierarchy) return "button " + rest + " is not shown";
                    button.onClick.Invoke();
                    return null;
                case "type":
                    if (!fields.TryGetValue(args[0], out var field)) return "no field " + args[0];
                    if (!field.gameObject.activeInHierarchy) return "field " + args[0] + " is not shown";
                    // Everything after the field name, spaces included, becomes the text; type
                    // title alone empties it.
                    field.text = args.Length > 1 ? args[1] : "";
                    return null;
                case "submit":
                    if (!fields["url"].gameObject.activeInHierarchy) return "field url is not shown";
                    // Submit always targets the url field and raises onSubmit with its current
                    // text, as pressing Enter would.
                    fields["url"].onSubmit.Invoke(fields["url"].text);
                    return null;
                case "slide":
                    if (!sliders.TryGetValue(args[0], out var slider)) return "no slider " + args[0];
                    // The invariant culture makes 0.5 parse the same on any locale; setting value
                    // raises onValueChanged as dragging does.
                    slider.value = float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
                    // The release is then reported through VideoSlider's onPointerUp, so the
                    // handler for a finished drag runs once.
                    slider.OnPointerUp(new PointerEventData());
                    return null;
                case "pick":
                    if (!dropdowns.TryGetValue(args[0], out var dropdown)) return "no dropdown " + args[0];
                    // The option is everything after the dropdown name, so pick 3d Over Under
                    // Swapped finds index 4.
                    int option = dropdown.options.FindIndex(o => o.text == args[1]);
                    if (option < 0) return "no option " + args[1];
                    // Unity's Dropdown raises onValueChanged only when the index changes, so
                    // picking the current option does nothing.
                    dropdown.value = option;
                    return null;
                case "wait":
                    // Program still runs one more frame after Do returns.
                    Frames(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                    return null;
                case "quit":
                    EngineLoop.Quit();
                    return null;
                default:
                    return "unknown action: " + line;
            }
        }

        /// <summary>What the screen shows.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            var shown = globalTexture.shownTexture;
            text.AppendLine($"log: {player.logText.text}");
            text.AppendLine($"time: {player.currentTimeText.text} / {player.endTimeText.text}, seek {player.seekSlider.value:0.00}, " +
                            $"speed {player.speedSlider.value:0.00}, volume {player.volumeSlider.value:0.00}");
            // The screen shows nothing when no texture is shown or the global texture was never
            // created.
            text.AppendLine(shown == null || !globalTexture.IsCreated()
                ? "screen: (nothing)"
                : $"screen: {shown.name} {shown.width}x{shown.height}, scale/offset {globalTexture.shownScaleOffset}");
            // The m30 element of the _Udon_VideoData global matrix is printed as read. 3D mode and
            // backend come from the dropdown captions.
            text.AppendLine($"3D: {dropdowns["3d"].captionText.text}, data m30 {Shader.GetGlobalMatrix("_Udon_VideoData").m30}; " +
                            $"backend: {dropdowns["backend"].captionText.text}; skybox: {RenderSettings.skybox.name}");
            text.AppendLine($"icons: {player.lockIcon.sprite.name}, {player.loopIcon.sprite.name}, volume {player.volumeIcon.sprite?.name}, " +
                            $"{player.audioModeIcon.sprite.name}, 3D width {player._3dWidthIcon.sprite.name}");
            // Only widgets active in the hierarchy are listed, the same ones that click and type
            // accept.
            text.AppendLine("buttons: " + string.Join(" ", buttons.Where(b => b.Value.gameObject.activeInHierarchy).Select(b => b.Key)) +
                            "; fields: " + string.Join(" ", fields.Where(f => f.Value.gameObject.activeInHierarchy).Select(f => f.Key)));
            for (int i = 0; i < queue.items.Count; i++)
            {
                var item = queue.items[i];
                // Entries are numbered from 1, as click queue N expects; a progress of 0.256
                // prints as 26%.
                text.AppendLine($"queue {i + 1}: {item.titleText.text} [{item.mainUrlText.text}] alt [{item.altUrlText.text}] " +
                                $"{item.progressSlider.value * 100:0}%{(item.persistToggle.isOn ? " persist" : "")}");
            }

            return text.ToString();
        }
    }
}
