/*
 * Plays a link given through the UI or a queue on one of two backends, AVPro Video or Unity's
 * VideoPlayer (with an AudioSource for audio-only files), and shows downloaded images and GIFs for
 * a set time. PlayVideo sorts each link by its host or by the Content-Type of a HEAD request.
 * Update then moves it frame by frame through a chain of flags: hosted pages are resolved to a
 * media URL by a yt-dlp process, the result is opened, and playback starts once the backend
 * reports it ready. Every frame, the chosen source or a standby, error or audio placeholder is
 * blitted, scaled to fit its aspect, into a shared render texture exposed to shaders as a global,
 * together with a matrix carrying the 3D layout. Backend events and button handlers share the
 * isPlaying, isPaused and isStopped flags, a lock flag that most handlers check first, and a
 * single retry on the alternate URL when a load fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Gif2Textures;
using RenderHeads.Media.AVProVideo;
using TMPro;
using Pribevia.UniVideo.Plugins;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;

namespace Pribevia.UniVideo
{
    /// <summary>
    /// All player state lives in fields on this one component. Start wires the UI and backend
    /// events, Update drives loading, timing and drawing, and the public methods are UI callbacks
    /// that only change flags or call into the active backend.
    /// </summary>
    [AddComponentMenu("Pribevia/UniVideo")]
    public class UniVideo : MonoBehaviour
    {
        /// <summary>
        /// Startup media. After startingDelay, Update queues videoURL together with altVideoURL and
        /// videoTitle, or hands it to the playlist. PlayVideo later overwrites videoURL with each
        /// link it is given, and PlayButton and ReloadButton reuse that stored link.
        /// </summary>
        [Header("Default Options")]
        public string videoURL = "https://www.youtube.com/watch?v=2TrlDusx6-A";

        /// <summary>
        /// Fallback link tried once when loading fails; an empty string turns the retry off. When
        /// altUrlInput is assigned, URLInputEnter overwrites this from that field, so a blank field
        /// clears it.
        /// </summary>
        public string altVideoURL = "https://media.example/videos/OUTER%20SKIES.mp4";
        public string videoTitle = "OUTER SKIES";
        /// <summary>
        /// Seconds an image or GIF stays up when a queue is present and looping is off. The time
        /// readout maps onto this value: with 15 s set and 5 s left on imageCountdown, the display
        /// shows 0:00:10 elapsed.
        /// </summary>
        public float imageDuration = 15f;
        /// <summary>
        /// Used only when it is non-empty and names a file that exists. Otherwise one of the
        /// bundled executables below is chosen by processor type.
        /// </summary>
        public string ytdlpLocation = "";

        /// <summary>
        /// Bundled resolver builds under StreamingAssets: the x86 one by default, the arm64 one
        /// when SystemInfo reports "ARM".
        /// </summary>
        private string defaultX86YTDLPLoc = Path.Combine(Application.streamingAssetsPath, "Windows/yt-dlp.exe");
        private string defaultArmYTDLPLoc = Path.Combine(Application.streamingAssetsPath, "Windows/yt-dlp_arm64.exe");
        /// <summary>
        /// Recomputed from scratch on every Blit call. Packed into _ScaleOffset for every draw mode
        /// except live video.
        /// </summary>
        private Vector2 blitScale = Vector2.one;
        private Vector2 blitOffset = Vector2.zero;
        private readonly Vector4 DEFAULTST = new Vector4(1f, 1f, 0f, 0f);
        /// <summary>
        /// Only m30 is written in this class, and it holds the signed 3D mode. After each blit that
        /// has a texture, the matrix is published globally under _Udon_VideoData and also set on
        /// _videoMat.
        /// </summary>
        internal Matrix4x4 shaderVideoData = Matrix4x4.zero;

        /// <summary>
        /// Starts at -1 so that the first advance in GetVideoTexture, (-1 + 1) % count, shows frame
        /// 0.
        /// </summary>
        private int m_CurrentFrameIndex = -1;

        /// <summary>
        /// Counted down by Time.deltaTime. The one-time startup step runs on the first frame after
        /// this value is no longer positive, so 1 s at 60 fps is about 60 frames.
        /// </summary>
        [NonSerialized] public float startingDelay = 1f;
        /// <summary>
        /// Starts true, so a Play press before any media goes through PlayVideo. After that it is
        /// kept by the backend event handlers and by the audio-end check in Update.
        /// </summary>
        [NonSerialized] public bool isStopped = true;

        public bool applyAspectToResize = false;
        [NonSerialized] public float aspectRatio;
        /// <summary>
        /// Placeholders that Blit draws in standby, error and audio-only modes. standbyTexture is
        /// also the last fallback in GetVideoTexture; if it is null, Blit has no texture and
        /// releases the render target.
        /// </summary>
        public Texture standbyTexture;
        public Texture videoErrorTexture;
        public Texture audioOnlyTexture;

        /// <summary>
        /// Each plugin may be left empty. Without a queue, entered links play straight through
        /// PlayVideo and images stay up with no countdown.
        /// </summary>
        [Header("Plugins")] public Playlist playlist;
        public VideoQueue queue;
        public History history;

        [Header("UI Components")] public TMP_InputField urlInput;
        public TMP_InputField altUrlInput;
        public TMP_InputField titleInput;
        public TMP_Text logText;

        public GameObject pauseButton;
        public GameObject playButton;
        public GameObject stopButton;
        public GameObject reloadButton;
        public GameObject loopButton;
        public GameObject sendButton;
        public GameObject skipButton;
        public GameObject lockButton;
        public Image lockIcon;
        public Sprite unlockedSprite;
        public Sprite lockedSprite;
        public Slider loadingSlider;
        public RectTransform loadingSpinner;
        public Image loopIcon;
        public Sprite loopSprite;
        public Sprite noLoopSprite;
        public GameObject urlInputButton;
        public GameObject altUrlInputButton;
        public GameObject titleInputButton;
        public UI.VideoSlider volumeSlider;
        public Image volumeIcon;
        public Sprite fullVolumeSprite;
        public Sprite medVolumeSprite;
        public Sprite lowVolumeSprite;
        public Sprite muteVolumeSprite;
        public UI.VideoSlider seekSlider;
        public TMP_Text currentTimeText;
        public TMP_Text endTimeText;
        public UI.VideoSlider speedSlider;
        public GameObject resetSpeedButton;
        public GameObject audioModeButton;
        public Image audioModeIcon;
        public Sprite spacialSprite;
        public Sprite headphonesSprite;
        public Dropdown videoPlayerDropdown;
        public Dropdown _3dModeDropdown;
        public GameObject _3dWidthButton;
        public Image _3dWidthIcon;
        public Sprite _3dWidthHalfSprite;
        public Sprite _3dWidthFullSprite;

        /// <summary>
        /// playerStarted marks that the one-time startup step has run, and playerReady gates the
        /// rest of Update. Both are set in that same step.
        /// </summary>
        [NonSerialized] public bool playerStarted = false;
        [NonSerialized] public bool playerReady = false;
        [NonSerialized] public bool gifLoaded = false;
        [NonSerialized] public bool imageLoaded = false;
        /// <summary>
        /// Mirrors the loop flag that LoopButton sets on the active output. While true, images
        /// never time out and the readout and seek use the backend instead of imageCountdown.
        /// </summary>
        [NonSerialized] public bool looping = false;
        /// <summary>
        /// Seconds left on the current image or GIF. It is reset to imageDuration on each load,
        /// counted down in Update and rewritten by SeekSliderDone.
        /// </summary>
        [NonSerialized] public float imageCountdown = 0f;

        /// <summary>
        /// Set only after the last fallback fails. It makes the blit draw videoErrorTexture, and
        /// each blit branch other than the error branch clears it again.
        /// </summary>
        private bool videoError = false;
        /// <summary>
        /// True while the alternate URL is being tried, so each failure path retries at most once.
        /// It is cleared when a backend starts or when the retry fails as well.
        /// </summary>
        private bool alturlAttempt = false;
        /// <summary>
        /// Minimum seconds before yt-dlp output is read. It is counted down in Update and set back
        /// to 5 by PlayVideo each time it restarts the load chain.
        /// </summary>
        float waitTime = 5f;

        /// <summary>
        /// Load-chain stages, each set in order by Update. videoGoing is set when resolution
        /// starts, videoReady when videoURLRes holds a media URL, videoLoading when the backend has
        /// been asked to open it, and videoPlaying when Play has been called. PlayVideo clears all
        /// of them for video, audio and hosted links; image and GIF links leave them as they were.
        /// </summary>
        private bool videoGoing = false;
        private bool videoReady = false;
        private bool videoLoading = false;
        private bool videoPlaying = false;
        /// <summary>
        /// gifLoading is true while GifFrames decodes in the background. videoOn is cleared at the
        /// top of each Update and set by the blit step only when real video frames are drawn.
        /// </summary>
        private bool gifLoading = false;
        private bool videoOn = false;

        /// <summary>
        /// The URL handed to the backend: the link itself for direct files, or the trimmed standard
        /// output of yt-dlp for hosted pages.
        /// </summary>
        private string videoURLRes = "";
        /// <summary>
        /// logTextCache holds the status line to bring back when a temporary message expires.
        /// logCacheCooldown counts those 3 seconds down, and the restore happens on the first frame
        /// it drops below zero.
        /// </summary>
        private string logTextCache = "";
        private float logCacheCooldown = 0f;
        /// <summary>
        /// Counts down from 10, so the time readouts, the seek slider and queue.UpdateTime refresh
        /// on one frame in eleven.
        /// </summary>
        private int updateFrameCounter = 10;
        /// <summary>
        /// Both values are in seconds and cached at each readout refresh. mediaTime can therefore
        /// trail the real position by up to ten frames when ReloadButton or SkipButton reads it.
        /// </summary>
        private double mediaLength = 0;
        private double mediaTime = 0;
        /// <summary>
        /// Position that ReloadButton saves for the start handlers to seek back to.
        /// </summary>
        private double reloadTime = 0;

        /// <summary>
        /// Freezes the image countdown while paused. Only consulted when a queue is present and
        /// looping is off.
        /// </summary>
        private bool imagePause = false;
        private bool isPlaying = false;
        private bool isPaused = false;
        /// <summary>
        /// These flags tell the start handlers to seek to reloadTime once the next load begins
        /// playing.
        /// </summary>
        private bool isReload = false;
        private bool isPlayerSwitch = false;
        /// <summary>
        /// Pause and stop state captured by VideoPlayerChange just before it reloads on the other
        /// backend.
        /// </summary>
        private bool wasPaused = false;
        private bool wasStopped = false;
        /// <summary>
        /// While true, Update spins loadingSpinner.
        /// </summary>
        private bool loadSpinner = false;
        /// <summary>
        /// When set, most handlers return at once, and Update stops pushing the slider volume to
        /// the backend.
        /// </summary>
        private bool isLocked = false;
        /// <summary>
        /// The next AudioModeButton press sets blend 0 when this is true and blend 1 when it is
        /// false, then flips the flag.
        /// </summary>
        private bool audioSpacial = true;
        /// <summary>
        /// audioOnly marks a file whose Content-Type was audio or ogg. audioType keeps that header
        /// text for LoadAudio. audioReady and unityVideoAC carry the downloaded clip from LoadAudio
        /// to Update.
        /// </summary>
        private bool audioOnly = false;
        private string audioType = "";
        private bool audioReady = false;
        private AudioClip unityVideoAC;
        /// <summary>
        /// Selects the backend in every branch. InitUI forces it false when no AVPro player is
        /// assigned, and VideoPlayerChange switches it.
        /// </summary>
        private bool useAVPro = true;
        /// <summary>
        /// Remembered so that a dropdown change made while locked can be put back.
        /// </summary>
        private int lastVPDropdownIndex = 0;
        private int last3dModeDropdownIndex = 0;

        [Header("Video Player Setup")] public MediaPlayer avProVideoPlayer;
        public ResolveToRenderTexture avProRTRT;
        public AudioOutput avProAudioOutput;
        public AudioOutput avProAudioOutputL;
        public AudioOutput avProAudioOutputR;
        public VideoPlayerExtended unityVideoPlayer;
        public AudioSource vpAudioSource;

        [Header("Material Setup")]
        [SerializeField] internal TV3DMode _3dMode = TV3DMode.NONE;
        [SerializeField] internal TV3DModeSize _3dModeSize = TV3DModeSize.Half;
        [SerializeField] internal Renderer matRenderer;
        [SerializeField] private RenderTexture _blitTexture;
        /// <summary>
        /// The render target every blit writes into. Start binds it once as the global
        /// _Udon_VideoTex, so shaders keep reading the same object while its contents change. It is
        /// released when there is nothing to draw and recreated on the next blit that has a
        /// texture.
        /// </summary>
        [SerializeField] private RenderTexture _globalTexture;
        /// <summary>
        /// Size of the last source Blit drew, or 16 by 16 when there was none.
        /// </summary>
        internal int _sourceTextureWidth;
        internal int _sourceTextureHeight;
        internal const string shaderNameGlobal_Udon_VideoTex = "_Udon_VideoTex";
        internal const string shaderNameGlobal_Udon_VideoData = "_Udon_VideoData";
        
        [SerializeField] private Texture downloadedImage;
        private GifFrames m_GifFrames = null;
        public GifFrames gifFrames { get { return m_GifFrames; } }
        /// <summary>
        /// Points at either blitNormalMaterial or blitOffsetMaterial, whichever the last blit
        /// chose. GetVideoTexture reads its _SrcTex for live video.
        /// </summary>
        internal Material blitMaterial;
        [SerializeField] internal Material blitNormalMaterial;
        [SerializeField] internal Material blitOffsetMaterial;
        [SerializeField] private Material _videoMat;
        private const string shaderName_MainTex = "_MainTex";
        internal const string shaderName_VideoData = "_VideoData";
        /// <summary>
        /// m_Timer is the time accumulated since the last GIF frame change. m_CurrentDelay is the
        /// delay GifFrames reported for the frame on screen. Because the delay starts at 0, the
        /// first GIF frame appears on the first blit.
        /// </summary>
        private float m_Timer;
        private float m_CurrentDelay;
        /// <summary>
        /// Kept so that a frame whose texture is not ready yet does not blank the output.
        /// </summary>
        Texture lastGifFrame = null;
        /// <summary>
        /// The resolver process that is running or has finished. It is killed and disposed before a
        /// new one starts, and killed on quit.
        /// </summary>
        private Process ytdlpProcess;
        private Texture blitTexture;

        /// <summary>
        /// Binds the global texture before any blit and wires UI and backend events. InitUI runs
        /// first because it can turn useAVPro off, and the check at the end reads that value.
        /// </summary>
        private void Start()
        {
            Shader.SetGlobalTexture(shaderNameGlobal_Udon_VideoTex, _globalTexture);
            blitMaterial = blitNormalMaterial;

            logText.text = "Starting...";
            logTextCache = logText.text;

            InitUI();

            if (seekSlider != null)
                seekSlider.SetValueWithoutNotify(0);

            if (useAVPro)
                unityVideoPlayer.enabled = false;
        }

        /// <summary>
        /// Handles a failed Unity load the same way the AVPro error case does. It hides the loading
        /// UI and retries once with altVideoURL; only when that is spent, or there is no alternate,
        /// does it raise videoError for the blit.
        /// </summary>
        private void UnityVideoPlayer_errorReceived(VideoPlayer source, string message)
        {
            Debug.Log("Unity Video Error: " + message);
            loadSpinner = false;
            loadingSlider.gameObject.SetActive(false);
            urlInputButton.gameObject.SetActive(true);

            if (altVideoURL != "" && !alturlAttempt)
            {
                Debug.Log("attempting alt url");
                alturlAttempt = true;
                PlayVideo(altVideoURL);
                return;
            }

            videoError = true;
            alturlAttempt = false;
        }

        /// <summary>
        /// Marks playback as running. After a reload it seeks back to the reloadTime saved by
        /// ReloadButton, and it clears the reload flags so that the next start plays from the
        /// beginning.
        /// </summary>
        private void UnityVideoPlayer_started(VideoPlayer source)
        {
            Debug.Log("started");
            isPlaying = true;
            isPaused = false;
            isStopped = false;

            if (isReload || isPlayerSwitch)
            {
                unityVideoPlayer.Seek(reloadTime);
                isReload = false;
                isPlayerSwitch = false;
            }

            // Pause and stop states from before a backend switch are reapplied after start; the
            // pause goes through the lock check in PauseButton, and the stop is restored as
            // StopButton does it but keeps the queue's head.
            if (wasPaused)
            {
                PauseButton();
                wasPaused = false;
            }

            if (wasStopped)
            {
                pauseButton.SetActive(false);
                playButton.SetActive(true);
                unityVideoPlayer.Stop();
                wasStopped = false;
            }

            // A successful start ends the retry, so a later failure on another link may try its
            // own alternate again.
            if (alturlAttempt)
                alturlAttempt = false;
        }

        private void UnityVideoPlayer_paused(VideoPlayer source)
        {
            // A pause raised while the player is already stopped leaves the stopped state in
            // place.
            if (isStopped) return;

            Debug.Log("paused");
            isPlaying = false;
            isPaused = true;
        }

        private void UnityVideoPlayer_unpaused(VideoPlayer source)
        {
            Debug.Log("unpaused");
            isPlaying = true;
            isPaused = false;
            isStopped = false;
        }

        private void UnityVideoPlayer_stopped(VideoPlayer source)
        {
            Debug.Log("closed");
            isPlaying = false;
            isPaused = false;
            isStopped = true;
        }

        /// <summary>
        /// Reaching the end hands control to the queue with FinishedCurrent(false), the same call
        /// Update makes when an image's time runs out.
        /// </summary>
        private void UnityVideoPlayer_ended(VideoPlayer source)
        {
            Debug.Log("finished");
            isPlaying = false;
            isPaused = false;
            isStopped = true;

            if (queue != null)
                queue.FinishedCurrent(false);
        }

        /// <summary>
        /// AVPro counterpart of the Unity event handlers. It keeps the same three state flags and
        /// follows the same retry-then-error rule.
        /// </summary>
        private void HandleEvents(MediaPlayer mediaPlayer, MediaPlayerEvent.EventType eventType, ErrorCode code)
        {
            switch (eventType)
            {
                case MediaPlayerEvent.EventType.Error:
                    if (code == ErrorCode.LoadFailed)
                    {
                        Debug.Log("Video Load Failed");
                    }

                    if (code == ErrorCode.DecodeFailed)
                    {
                        Debug.Log("Video Decode Failed");
                    }

                    if (code == ErrorCode.None)
                    {
                        Debug.Log("Unknown Video Error");
                    }

                    // Every error code reaches the same handling; the code only changes which log
                    // line is written first.
                    loadSpinner = false;
                    loadingSlider.gameObject.SetActive(false);
                    urlInputButton.gameObject.SetActive(true);

                    if (altVideoURL != "" && !alturlAttempt)
                    {
                        Debug.Log("attempting alt url");
                        alturlAttempt = true;
                        PlayVideo(altVideoURL);
                        return;
                    }

                    videoError = true;
                    alturlAttempt = false;
                    break;
                case MediaPlayerEvent.EventType.Started:
                    Debug.Log("started");
                    isPlaying = true;
                    isPaused = false;
                    isStopped = false;

                    if (isReload || isPlayerSwitch)
                    {
                        // SeekFast may land near reloadTime rather than exactly on it.
                        avProVideoPlayer.Control.SeekFast(reloadTime);
                        isReload = false;
                        isPlayerSwitch = false;
                    }

                    if (wasPaused)
                    {
                        PauseButton();
                        wasPaused = false;
                    }

                    if (wasStopped)
                    {
                        pauseButton.SetActive(false);
                        playButton.SetActive(true);
                        // Stopping after a switch also closes the media, as StopButton's AVPro
                        // branch does. The Closing event then marks the player stopped, so a later
                        // Play reloads the link through PlayVideo.
                        avProVideoPlayer.Stop();
                        avProVideoPlayer.CloseMedia();
                        wasStopped = false;
                    }

                    if (alturlAttempt)
                        alturlAttempt = false;
                    break;
                case MediaPlayerEvent.EventType.FinishedPlaying:
                    Debug.Log("finished");
                    isPlaying = false;
                    isPaused = false;
                    isStopped = true;

                    if (queue != null)
                        queue.FinishedCurrent(false);
                    break;
                case MediaPlayerEvent.EventType.Paused:
                    if (isStopped) break;
                    Debug.Log("paused");
                    isPlaying = false;
                    isPaused = true;
                    break;
                case MediaPlayerEvent.EventType.Unpaused:
                    Debug.Log("unpaused");
                    isPlaying = true;
                    isPaused = false;
                    isStopped = false;
                    break;
                // Closing counts as a stop, so PlayButton afterwards reloads the link instead of
                // resuming it.
                case MediaPlayerEvent.EventType.Closing:
                    Debug.Log("closed");
                    isPlaying = false;
                    isPaused = false;
                    isStopped = true;
                    break;
                case MediaPlayerEvent.EventType.FirstFrameReady:
                    break;
            }
        }

        /// <summary>
        /// Each UI hook here is optional. Update and the handlers, however, use volumeSlider,
        /// volumeIcon, urlInput, seekSlider, the time texts, the loading UI and the play and pause
        /// buttons without null checks, so those must be set.
        /// </summary>
        private void InitUI()
        {
            if (pauseButton != null)
                pauseButton.GetComponent<Button>().onClick.AddListener(PauseButton);
            if (playButton != null)
                playButton.GetComponent<Button>().onClick.AddListener(PlayButton);
            if (stopButton != null)
                stopButton.GetComponent<Button>().onClick.AddListener(StopButton);
            if (reloadButton != null)
                reloadButton.GetComponent<Button>().onClick.AddListener(ReloadButton);
            if (loopButton != null)
                loopButton.GetComponent<Button>().onClick.AddListener(LoopButton);
            if (sendButton != null)
                sendButton.GetComponent<Button>().onClick.AddListener(SendButton);
            if (skipButton != null)
                skipButton.GetComponent<Button>().onClick.AddListener(SkipButton);
            if (lockButton != null)
                lockButton.GetComponent<Button>().onClick.AddListener(LockButton);
            if (resetSpeedButton != null)
                resetSpeedButton.GetComponent<Button>().onClick.AddListener(ResetSpeedButton);
            if (audioModeButton != null)
                audioModeButton.GetComponent<Button>().onClick.AddListener(AudioModeButton);
            if (urlInputButton != null)
                urlInputButton.GetComponent<Button>().onClick.AddListener(URLInputButton);
            if (altUrlInputButton != null)
                altUrlInputButton.GetComponent<Button>().onClick.AddListener(AltURLInputButton);
            if (titleInputButton != null)
                titleInputButton.GetComponent<Button>().onClick.AddListener(TitleInputButton);
            if (urlInput != null)
                urlInput.onSubmit.AddListener(URLInputEnter);
            if (seekSlider != null)
                seekSlider.onPointerUp.AddListener(SeekSliderDone);
            if (speedSlider != null)
                speedSlider.onPointerUp.AddListener(SpeedSliderDone);
            if (volumeSlider != null)
                volumeSlider.onPointerUp.AddListener(VolumeSliderDone);
            if (_3dWidthButton != null)
                _3dWidthButton.GetComponent<Button>().onClick.AddListener(_3DWidthButton);
            if (_3dModeDropdown != null)
                _3dModeDropdown.onValueChanged.AddListener(_3DModeChange);

            // Options are added only for backends that are assigned, AVPro first.
            // VideoPlayerChange matches options by their text, so the order only affects the
            // index.
            List<Dropdown.OptionData> newOptions = new List<Dropdown.OptionData>();
            if (avProVideoPlayer != null)
            {
                newOptions.Add(new Dropdown.OptionData("AVPro"));
                avProVideoPlayer.Events.AddListener(HandleEvents);
            }
            else
                useAVPro = false;

            if (unityVideoPlayer != null)
            {
                newOptions.Add(new Dropdown.OptionData("Unity Video"));
                unityVideoPlayer.errorReceived += UnityVideoPlayer_errorReceived;
                unityVideoPlayer.started += UnityVideoPlayer_started;
                unityVideoPlayer.paused += UnityVideoPlayer_paused;
                unityVideoPlayer.unpaused += UnityVideoPlayer_unpaused;
                unityVideoPlayer.stopped += UnityVideoPlayer_stopped;
                unityVideoPlayer.ended += UnityVideoPlayer_ended;
            }

            if (videoPlayerDropdown != null)
            {
                videoPlayerDropdown.AddOptions(newOptions);
                videoPlayerDropdown.onValueChanged.AddListener(VideoPlayerChange);
                // Records the starting selection so that the first locked change can be reverted
                // to it.
                lastVPDropdownIndex = videoPlayerDropdown.value;
            }
        }

        private void Update()
        {
            // Don't do anything until we have given VideoQueue a chance to init.
            if (!playerStarted)
            {
                // Each frame of the delay returns before anything else runs, including the blit.
                if (startingDelay > 0f)
                {
                    startingDelay -= Time.deltaTime;
                    return;
                }

                // A URL containing ".playlist" is handed to the playlist instead of the queue.
                if (videoURL.ToLower().Contains(".playlist") && playlist != null)
                {
                    playlist.ReloadRemotePlaylist(videoURL);
                    playerReady = true;
                }
                else if (queue != null)
                {
                    // If the media URL is empty, don't launch it.
                    if (string.IsNullOrEmpty(videoURL))
                    {
                        // An empty startup URL adds nothing, but the queue still gets the same
                        // FinishedCurrent(true) call as after adding an entry.
                        queue.FinishedCurrent(true);
                        playerReady = true;
                    }
                    else
                    {
                        queue.AddEntry(videoURL, altVideoURL, videoTitle);
                        queue.FinishedCurrent(true);
                        playerReady = true;
                    }
                }
                else
                {
                    playerReady = true;
                }

                // Startup runs only once. The return also keeps this frame from blitting.
                playerStarted = true;
                return;
            }

            // video player not yet ready
            if (!playerReady)
                return;

            // Cleared before drawing so that only a frame with a live video track selects the
            // plain material.
            videoOn = false;

            // Drawing happens before the rest of Update, so each frame shows the state left by the
            // previous frame's loading steps.
            if (useAVPro)
                AVProBlit();
            else
                UnityVideoBlit();

            // volume control
            if (!isLocked)
            {
                if (useAVPro)
                    avProVideoPlayer.AudioVolume = volumeSlider.value;
                else
                    vpAudioSource.volume = volumeSlider.value;
            }

            // Icon bands: exactly 0 is mute, below 0.34 is low (for example 0.2), below 0.67 is
            // medium (0.5), and anything else is full (0.8).
            if (volumeSlider.value == 0)
                volumeIcon.sprite = muteVolumeSprite;
            else if (volumeSlider.value < 0.34)
                volumeIcon.sprite = lowVolumeSprite;
            else if (volumeSlider.value < 0.67)
                volumeIcon.sprite = medVolumeSprite;
            else
                volumeIcon.sprite = fullVolumeSprite;

            // Counts down from the 5 s that PlayVideo sets; the yt-dlp result is read only after
            // it reaches zero.
            if (waitTime > 0f)
                waitTime -= Time.deltaTime;

            // Show Send button when input is non-empty
            if (urlInput.text != null && urlInput.text.Length != 0)
            {
                if (sendButton != null)
                    sendButton.SetActive(true);
            }
            else
            {
                if (sendButton != null)
                    sendButton.SetActive(false);
            }

            if (loadSpinner)
            {
                // Spins the spinner by 360 degrees per second of frame time. The modulo keeps the
                // angle within one turn.
                loadingSpinner.localEulerAngles = new Vector3(0, 0,
                    (loadingSpinner.localEulerAngles.z - Time.deltaTime * 360f) % 360);
            }
            
            // control GUI elements
            if (updateFrameCounter == 0)
            {
                // For a timed image the readout shows elapsed display time against imageDuration.
                // In every other case, including images while looping or with no queue, it reads
                // the active backend, or the AudioSource clip for Unity audio-only.
                if (imageLoaded || gifLoaded)
                {
                    if (queue != null && !looping)
                    {
                        mediaLength = imageDuration;
                        mediaTime = imageDuration - imageCountdown;
                    }
                    else
                    {
                        if (useAVPro)
                        {
                            mediaLength = avProVideoPlayer.Info.GetDuration();
                            mediaTime = avProVideoPlayer.Control.GetCurrentTime();
                        }
                        else if(!audioOnly)
                        {
                            mediaLength = unityVideoPlayer.length;
                            mediaTime = unityVideoPlayer.time;
                        }
                        else
                        {
                            mediaLength = vpAudioSource.clip != null ? vpAudioSource.clip.length : 0;
                            mediaTime = vpAudioSource.time;
                        }
                    }
                }
                else if (useAVPro)
                {
                    mediaLength = avProVideoPlayer.Info.GetDuration();
                    mediaTime = avProVideoPlayer.Control.GetCurrentTime();
                }
                else if(!audioOnly)
                {
                    mediaLength = unityVideoPlayer.length;
                    mediaTime = unityVideoPlayer.time;
                }
                else
                {
                    mediaLength = vpAudioSource.clip != null ? vpAudioSource.clip.length : 0;
                    mediaTime = vpAudioSource.time;
                }

                // At 30 s into a 120 s file the slider sits at 0.25. If either value is zero the
                // slider shows 0, which also avoids dividing by zero.
                seekSlider.SetValueWithoutNotify((mediaTime == 0 || mediaLength == 0)
                    ? 0
                    : (float) (mediaTime / mediaLength));
                if (queue != null)
                    queue.UpdateTime(mediaLength, mediaTime);
                // Formats seconds as hours:minutes:seconds, so 3725 s reads 1:02:05. Zero gets the
                // fixed text 00:00:00 instead.
                endTimeText.text = mediaLength == 0 ? "00:00:00" : TimeSpan.FromSeconds(mediaLength).ToString("h\\:mm\\:ss");
                currentTimeText.text = mediaTime == 0 ? "00:00:00" : TimeSpan.FromSeconds(mediaTime).ToString("h\\:mm\\:ss");
                updateFrameCounter = 10;
            }
            else
            {
                updateFrameCounter -= 1;
            }

            // An AudioSource raises no end event, so the Unity audio-only case is polled. A
            // missing clip, or a time at or past the clip length, counts as finished and advances
            // the queue; a looping source is skipped.
            if (videoPlaying && !useAVPro && audioOnly && !vpAudioSource.loop)
            {
                if (vpAudioSource.clip == null || vpAudioSource.time >= vpAudioSource.clip.length)
                {
                    Debug.Log("finished");
                    isPlaying = false;
                    isPaused = false;
                    isStopped = true;

                    if (queue != null)
                        queue.FinishedCurrent(false);
                }
            }
            
            // Brings back the saved status line once a temporary message from URLInputEnter has
            // been up for its 3 seconds.
            if (logCacheCooldown < 0f)
            {
                logText.text = logTextCache;
                logCacheCooldown = 0f;
            }
            else if (logCacheCooldown > 0f)
            {
                logCacheCooldown -= Time.deltaTime;
            }

            // GifFrames decodes in the background, so its state is polled each frame until it
            // reports success or error.
            if (gifLoading && m_GifFrames != null)
            {
                var gifState = m_GifFrames.GetCurrentLoadingState();
                if (gifState == GifFrames.LoadingState.Success)
                {
                    gifLoading = false;
                    gifLoaded = true;
                    // No player starts for a GIF, so a reload's saved position is not left for the
                    // next link.
                    isReload = false;
                    imagePause = false;
                    loadSpinner = false;
                    logText.text = "GIF";
                    logTextCache = logText.text;
                    // The display clock starts only now, after decoding, so decode time does not
                    // use up any of imageDuration.
                    imageCountdown = imageDuration;
                    loadingSlider.gameObject.SetActive(false);
                    urlInputButton.gameObject.SetActive(true);
                }
                else if (gifState == GifFrames.LoadingState.Error)
                {
                    // The failed frames are disposed and dropped, so the next load has none to reset.
                    ResetFrame();
                    gifLoading = false;
                    gifLoaded = false;
                    loadSpinner = false;
                    loadingSlider.gameObject.SetActive(false);
                    urlInputButton.gameObject.SetActive(true);

                    // A failed GIF follows the same one-time alternate retry as video errors.
                    if (altVideoURL != "" && !alturlAttempt)
                    {
                        Debug.Log("attempting alt url");
                        alturlAttempt = true;
                        PlayVideo(altVideoURL);
                    }
                    else
                    {
                        videoError = true;
                        alturlAttempt = false;
                    }
                }
            }
            

            if (imageLoaded || gifLoaded)
            {
                // When time is up, the GIF texture cache written by CreateGifFrames is deleted
                // recursively before the queue moves on.
                if (queue != null && !looping && imageCountdown <= 0f)
                {
                    if (gifLoaded)
                    {
                        Directory.Delete(Path.Combine(Application.temporaryCachePath, "UniVideoPlayer/GifCache"),
                            true);
                    }

                    queue.FinishedCurrent(false);
                    return;
                }

                if (queue != null && !looping && imageCountdown > 0f && !imagePause)
                {
                    imageCountdown -= Time.deltaTime;
                }

                // Images and GIFs stop here, so the video load chain below never runs while one is
                // on screen.
                return;
            }

            // Ready for download?
            if (!videoGoing)
            {
                // Links on these hosts are resolved by yt-dlp. Any other link, .m3u8 streams
                // included, goes to the backend unchanged.
                if (videoURL.ToLower().Contains("youtube.com") ||
                    videoURL.ToLower().Contains("youtu.be") ||
                    videoURL.ToLower().Contains("twitch.tv"))
                {
                    logText.text = "Loading...";
                    logTextCache = logText.text;
                    loadSpinner = true;
                    loadingSlider.gameObject.SetActive(true);
                    urlInputButton.gameObject.SetActive(false);

                    // youtube-dl.exe or alternative tool
                    try
                    {
                        Debug.Log("Using ytdlp path: " + (((!string.IsNullOrEmpty(ytdlpLocation)) &&
                                                           File.Exists(ytdlpLocation))
                            ? ytdlpLocation
                            : defaultX86YTDLPLoc));
                        ProcessStartInfo ytdlpinfo = null;
                        // The text must match SystemInfo.processorType exactly for the arm64 build
                        // to be chosen.
                        if (SystemInfo.processorType == "ARM")
                        {
                            ytdlpinfo = new ProcessStartInfo(
                                ((!string.IsNullOrEmpty(ytdlpLocation)) && File.Exists(ytdlpLocation))
                                    ? ytdlpLocation
                                    : defaultArmYTDLPLoc,
                                "--encoding utf-8 -f \"(mp4/best)[height<=?1080][height>=?64][width>=?64]\" --impersonate=\"safari\" --no-playlist --no-warnings -P \"temp:" +
                                Path.Combine(
                                    Application.persistentDataPath.Replace("LocalLow", "Local"),
                                    "yt-dlp_temp") + "\" --get-url -- \"" + videoURL.Replace("\"", "%22") + "\"")
                            {
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                UseShellExecute = false
                            };
                        }
                        else
                        {
                            ytdlpinfo = new ProcessStartInfo(
                                ((!string.IsNullOrEmpty(ytdlpLocation)) && File.Exists(ytdlpLocation))
                                    ? ytdlpLocation
                                    : defaultX86YTDLPLoc,
                                "--encoding utf-8 -f \"(mp4/best)[height<=?1080][height>=?64][width>=?64]\" --impersonate=\"safari\" --no-playlist --no-warnings -P \"temp:" +
                                Path.Combine(
                                    Application.persistentDataPath.Replace("LocalLow", "Local"),
                                    "yt-dlp_temp") + "\" --get-url -- \"" + videoURL.Replace("\"", "%22") + "\"")
                            {
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                UseShellExecute = false
                            };
                        }
                        // The process runs detached; its output is read only after waitTime and
                        // HasExited, in the videoReady step. A previous one's output is no longer
                        // wanted.
                        if (ytdlpProcess != null && !ytdlpProcess.HasExited)
                            ytdlpProcess.Kill();
                        ytdlpProcess?.Dispose();
                        // The process runs without a window, and both of its output streams are
                        // redirected to be read in the videoReady step.
                        ytdlpProcess = Process.Start(ytdlpinfo);
                        // Loading stages on the slider: 0 when PlayVideo starts, 0.2 once the type
                        // is known, 0.4 when resolution starts, 0.7 when the result is read, and 1
                        // when the media is opened.
                        loadingSlider.value = 0.4f;
                        videoGoing = true;
                    }
                    catch (Exception ex)
                    {
                        // If the process cannot start, the chain is marked resolved with the page
                        // link itself. Unless the alternate retry restarts the chain, the open
                        // step below is still given that link, and videoError marks the screen as
                        // failed.
                        logText.text = "YouTube Error! " + ex.Message;
                        logTextCache = logText.text;
                        videoURLRes = videoURL;
                        videoGoing = true;
                        videoReady = true;
                        loadSpinner = false;
                        loadingSlider.gameObject.SetActive(false);
                        urlInputButton.gameObject.SetActive(true);

                        if (altVideoURL != "" && !alturlAttempt)
                        {
                            Debug.Log("attempting alt url");
                            alturlAttempt = true;
                            PlayVideo(altVideoURL);
                        }
                        else
                        {
                            videoError = true;
                            alturlAttempt = false;
                        }
                    }
                }
                else
                {
                    logText.text = "Loading...";
                    logTextCache = logText.text;

                    // Direct links skip resolution. The link is the media URL, and the chain
                    // reaches the open step in this same frame.
                    videoURLRes = videoURL;
                    videoGoing = true;
                    videoReady = true;
                    loadSpinner = true;
                    loadingSlider.gameObject.SetActive(true);
                    urlInputButton.gameObject.SetActive(false);
                    loadingSlider.value = 0.4f;
                }
            }

            // Don't proceed until ytdlp is done
            if (!videoReady)
            {
                // Both conditions must hold: at least waitTime seconds have passed since
                // PlayVideo, and the process has exited. This step is reached only after the
                // hosted branch started ytdlpProcess, because the direct and failure paths set
                // videoReady themselves.
                if (waitTime <= 0f && ytdlpProcess.HasExited)
                {
                    logText.text = "Loading...";
                        logTextCache = logText.text;
                    // Get the result from the process's standard output
                    videoURLRes = ytdlpProcess.StandardOutput.ReadToEnd().Trim();
                    Debug.Log("ytdlp result: " + videoURLRes);
                    Debug.Log("ytdlp error: " + ytdlpProcess.StandardError.ReadToEnd());

                    videoReady = true;
                    loadingSlider.value = 0.7f;
                }
                else
                    return;
            }

            // Ready to load
            if (!videoLoading)
            {
                // Runs once per chain. AVPro opens the URL without autoplay, Unity prepares it,
                // and Unity audio-only downloads the whole clip in LoadAudio; playback itself
                // starts in the checks below once each path reports ready.
                logText.text = "Loading...";
                logTextCache = logText.text;
                if (useAVPro)
                {
                    // select media source
                    avProVideoPlayer.SetMediaPath(new MediaPath(videoURLRes, MediaPathType.AbsolutePathOrURL));
                    // try opening media source
                    avProVideoPlayer.OpenMedia(false);
                }
                else if(!audioOnly)
                {
                    unityVideoPlayer.url = videoURLRes;
                    unityVideoPlayer.Prepare();
                }
                else
                {
                    audioReady = false;
                    StartCoroutine(LoadAudio(videoURLRes));
                }
                    

                videoLoading = true;
                loadingSlider.value = 1f;
            }

            // Starts playback on the first frame the chosen path is ready, and videoPlaying keeps
            // this from repeating. The AudioSource clip is cleared for video so that a clip left
            // over from audio-only playback is dropped.
            if (!videoPlaying && useAVPro && avProVideoPlayer.MediaOpened)
            {
                // The status line shows the title when one was given, otherwise the media kind.
                logText.text = string.IsNullOrEmpty(videoTitle) ? (audioOnly ? "Audio" : "Video") : videoTitle;
                logTextCache = logText.text;
                mediaLength = avProVideoPlayer.Info.GetDuration();
                vpAudioSource.clip = null;
                avProVideoPlayer.Play();
                videoPlaying = true;
                pauseButton.SetActive(true);
                playButton.SetActive(false);
                loadSpinner = false;
                loadingSlider.gameObject.SetActive(false);
                urlInputButton.gameObject.SetActive(true);
            }
            else if (!videoPlaying && !useAVPro && !audioOnly && unityVideoPlayer.prepared)
            {
                logText.text = string.IsNullOrEmpty(videoTitle) ? "Video" : videoTitle;
                logTextCache = logText.text;
                mediaLength = unityVideoPlayer.length;
                vpAudioSource.clip = null;
                unityVideoPlayer.Play();
                videoPlaying = true;
                pauseButton.SetActive(true);
                playButton.SetActive(false);
                loadSpinner = false;
                loadingSlider.gameObject.SetActive(false);
                urlInputButton.gameObject.SetActive(true);
            }
            else if (!videoPlaying && !useAVPro && audioOnly && audioReady)
            {
                logText.text = string.IsNullOrEmpty(videoTitle) ? "Audio" : videoTitle;
                logTextCache = logText.text;
                vpAudioSource.clip = unityVideoAC;
                vpAudioSource.Play();
                videoPlaying = true;
                pauseButton.SetActive(true);
                playButton.SetActive(false);
                loadSpinner = false;
                loadingSlider.gameObject.SetActive(false);
                urlInputButton.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Picks one of five draw modes in priority order: video with an active track, audio
        /// (flagged audio-only, or a stream with no video track), image or GIF, error, and
        /// otherwise standby. Only the video mode sets videoOn.
        /// </summary>
        void AVProBlit()
        {
            // Play Video
            if ((isPlaying && avProVideoPlayer.VideoTracks.GetActiveVideoTrack() != null && !isStopped)
                || (isPaused && avProVideoPlayer.VideoTracks.GetActiveVideoTrack() != null && !isStopped))
            {
                videoError = false;
                videoOn = true;
                Blit(false, false, false, false);
            }
            // Play Audio
            else if (audioOnly || ((isPlaying && avProVideoPlayer.VideoTracks.GetActiveVideoTrack() == null && !isStopped) || (isPaused && avProVideoPlayer.VideoTracks.GetActiveVideoTrack() == null && !isStopped)))
            {
                videoError = false;
                Blit(false, true, false, false);
            }
            // Show Image
            else if (imageLoaded || gifLoaded)
            {
                videoError = false;
                Blit(false, false, false, true);
            }
            // Show Error
            else if (videoError)
            {
                logText.text = "Error!";
                logTextCache = logText.text;
                Blit(false, false, true, false);
            }
            // Clear texture
            else
            {
                videoError = false;
                Blit(true, false, false, false);
            }
        }

        /// <summary>
        /// Uses the same order as AVProBlit, except that audio mode comes only from the audioOnly
        /// flag, because Unity audio-only plays through the AudioSource.
        /// </summary>
        void UnityVideoBlit()
        {
            // Play Video
            if ((isPlaying && unityVideoPlayer.hasVideo && !isStopped) || (isPaused && unityVideoPlayer.hasVideo && !isStopped))
            {
                videoError = false;
                videoOn = true;
                Blit(false, false, false, false);
            }
            // Play Audio
            else if (audioOnly)
            {
                videoError = false;
                Blit(false, true, false, false);
            }
            // Show Image
            else if (imageLoaded || gifLoaded)
            {
                videoError = false;
                Blit(false, false, false, true);
            }
            // Show Error
            else if (videoError)
            {
                logText.text = "Error!";
                logTextCache = logText.text;
                Blit(false, false, true, false);
            }
            // Clear texture
            else
            {
                videoError = false;
                Blit(true, false, false, false);
            }
        }

        /// <summary>
        /// Plays whatever is currently typed in the URL field.
        /// </summary>
        public void PlayVideo()
        {
            PlayVideo(urlInput.text);
        }

        /// <summary>
        /// Sorts a link and primes the load chain; the actual loading is done by Update or by a
        /// coroutine. Hosted-page and .m3u8 links skip the HEAD check and go straight to the chain
        /// reset at the end.
        /// </summary>
        public void PlayVideo(string url)
        {
            // videoURL is set before the empty check, so even an empty call replaces the stored
            // link that PlayButton and ReloadButton reuse.
            videoURL = url;

            if (string.IsNullOrEmpty(videoURL))
                return;

            logText.text = "Loading...";
            logTextCache = logText.text;
            loadSpinner = true;
            loadingSlider.gameObject.SetActive(true);
            urlInputButton.gameObject.SetActive(false);
            loadingSlider.value = 0f;

            if (!videoURL.ToLower().Contains("youtube.com") &&
                !videoURL.ToLower().Contains("youtu.be") &&
                !videoURL.ToLower().Contains("twitch.tv") &&
                !videoURL.ToLower().Contains(".m3u8"))
            {
                // Check media type first
                using var webRequest = UnityWebRequest.Head(videoURL);
                // The HEAD request reads Content-Type without downloading the body, and gives up
                // after 10 seconds.
                webRequest.timeout = 10;
                webRequest.SendWebRequest();

                // Busy-waits on the main thread until the HEAD request finishes, freezing the
                // frame for the length of the request; a server that never answers is given up
                // after the timeout.
                while (!webRequest.isDone && string.IsNullOrEmpty(webRequest.error))
                {
                }

                // HTTP error codes and connection failures both lead to the single alternate
                // retry. The recursive call sees alturlAttempt already set, so it cannot retry a
                // second time.
                if (webRequest.result == UnityWebRequest.Result.ProtocolError ||
                    webRequest.result == UnityWebRequest.Result.ConnectionError)
                {
                    Debug.LogError("Error checking URL: " + webRequest.error);
                    loadSpinner = false;
                    loadingSlider.gameObject.SetActive(false);
                    urlInputButton.gameObject.SetActive(true);

                    if (altVideoURL != "" && !alturlAttempt)
                    {
                        Debug.Log("attempting alt url");
                        alturlAttempt = true;
                        PlayVideo(altVideoURL);
                        return;
                    }

                    videoError = true;
                    alturlAttempt = false;
                    return;
                }

                // Types are matched by prefix, so parameters after the type, such as a charset, do
                // not matter here. LoadAudio, however, compares the full header text.
                var fileType = webRequest.GetResponseHeader("Content-Type");
                if (string.IsNullOrEmpty(fileType))
                {
                    Debug.Log("Could not determine file type from Content-Type header: " + fileType);
                    loadSpinner = false;
                    loadingSlider.gameObject.SetActive(false);
                    urlInputButton.gameObject.SetActive(true);

                    if (altVideoURL != "" && !alturlAttempt)
                    {
                        Debug.Log("attempting alt url");
                        alturlAttempt = true;
                        PlayVideo(altVideoURL);
                        return;
                    }

                    videoError = true;
                    alturlAttempt = false;
                    return;
                }

                // Determine a media processor from the content type
                if (fileType.StartsWith("image/gif"))
                {
                    // Stops the active backend so that the blit, which checks for a playing video
                    // before images, falls through to the GIF. The GIF then decodes in a
                    // coroutine, and the chain flags stay as they were.
                    if (useAVPro)
                    {
                        avProVideoPlayer.Stop();
                        avProVideoPlayer.CloseMedia();
                    }
                    else
                    {
                        unityVideoPlayer.Stop();
                    }

                    imageLoaded = false;
                    gifLoading = true;
                    gifLoaded = false;
                    audioOnly = false;
                    loadingSlider.value = 0.2f;
                    StartCoroutine(LoadGif(videoURL));
                }
                else if (fileType.StartsWith("image/"))
                {
                    // Same as the GIF case, except that a plain image is downloaded whole as a
                    // texture.
                    if (useAVPro)
                    {
                        avProVideoPlayer.Stop();
                        avProVideoPlayer.CloseMedia();
                    }
                    else
                    {
                        unityVideoPlayer.Stop();
                    }

                    imageLoaded = false;
                    gifLoading = false;
                    gifLoaded = false;
                    audioOnly = false;
                    loadingSlider.value = 0.2f;
                    StartCoroutine(LoadImage(videoURL));
                }
                else if (fileType.StartsWith("audio/") || fileType.StartsWith("application/ogg"))
                {
                    // Audio files prime the chain like video but with audioOnly set. On Unity the
                    // video player is stopped and disabled so that LoadAudio and the AudioSource
                    // take over; AVPro opens the audio itself in the chain.
                    if (!useAVPro)
                    {
                        unityVideoPlayer.Stop();
                        unityVideoPlayer.SetEnabled(false);
                    }

                    waitTime = 5f;
                    videoPlaying = false;
                    videoLoading = false;
                    videoReady = false;
                    videoGoing = false;
                    imageLoaded = false;
                    gifLoading = false;
                    gifLoaded = false;
                    audioOnly = true;
                    // The full header is kept for LoadAudio's format mapping.
                    audioType = fileType;
                    loadingSlider.value = 0.2f;
                }
                else if (fileType.StartsWith("video/"))
                {
                    // Re-enables the Unity player in case the previous file was audio and had
                    // disabled it.
                    if (!useAVPro)
                        unityVideoPlayer.SetEnabled(true);

                    waitTime = 5f;
                    videoPlaying = false;
                    videoLoading = false;
                    videoReady = false;
                    videoGoing = false;
                    imageLoaded = false;
                    gifLoading = false;
                    gifLoaded = false;
                    audioOnly = false;
                    loadingSlider.value = 0.2f;
                }
                else
                {
                    // Any other type counts as a load failure and follows the same alternate
                    // retry.
                    Debug.LogError("Unsupported file type! " + fileType);
                    logText.text = "Unsupported file type! " + fileType;
                    logTextCache = logText.text;
                    loadSpinner = false;
                    loadingSlider.gameObject.SetActive(false);
                    urlInputButton.gameObject.SetActive(true);

                    if (altVideoURL != "" && !alturlAttempt)
                    {
                        Debug.Log("attempting alt url");
                        alturlAttempt = true;
                        PlayVideo(altVideoURL);
                        return;
                    }

                    videoError = true;
                    alturlAttempt = false;
                }
            }
            else
            {
                // Hosted and .m3u8 links just reset the chain; Update resolves or opens them on
                // the next frames.
                waitTime = 5f;
                videoPlaying = false;
                videoLoading = false;
                videoReady = false;
                videoGoing = false;
                imageLoaded = false;
                gifLoading = false;
                gifLoaded = false;
                audioOnly = false;
                loadingSlider.value = 0.2f;
            }
        }

        /// <summary>
        /// Downloads the whole file as an AudioClip, then sets audioReady so that Update starts it.
        /// Only reached on the Unity backend.
        /// </summary>
        IEnumerator LoadAudio(string url)
        {
            Stream audioStream = null;
            AudioType myAudioType = AudioType.UNKNOWN;

            // Convert MIME Types to AudioTypes in Unity
            switch (audioType)
            {
                // The mapping compares whole strings, so a header such as audio/mpeg followed by a
                // charset parameter is passed on as UNKNOWN.
                case "audio/mpeg":
                case "audio/mp4":
                    myAudioType = AudioType.MPEG;
                    break;
                case "application/ogg":
                case "audio/ogg":
                case "audio/vorbis":
                    myAudioType = AudioType.OGGVORBIS;
                    break;
                case "audio/x-wav":
                case "audio/wave":
                    myAudioType = AudioType.WAV;
                    break;
                default:
                    myAudioType = AudioType.UNKNOWN;
                    break;
            }

            loadingSlider.value = 0.4f;

            using var webRequest =
                UnityWebRequestMultimedia.GetAudioClip(url, myAudioType);
            webRequest.SendWebRequest();

            // Yields a frame at a time until the request completes or reports an error.
            while (!webRequest.isDone && string.IsNullOrEmpty(webRequest.error))
            {
                yield return null;
            }

            // The MemoryStream only marks success; the clip itself is read from the request's
            // download handler.
            if (webRequest.result != UnityWebRequest.Result.ProtocolError &&
                webRequest.result != UnityWebRequest.Result.ConnectionError)
            {
                // Successfully Downloaded
                audioStream = new MemoryStream(webRequest.downloadHandler.data);
            }

            if (audioStream != null)
            {
                unityVideoAC = DownloadHandlerAudioClip.GetContent(webRequest);
                audioReady = true;
                loadingSlider.value = 0.6f;
            }
            else
            {
                Debug.LogWarning("Can't open audio file \"" + url + "\" for object: " +
                                 this.gameObject.name);
                loadSpinner = false;
                loadingSlider.gameObject.SetActive(false);
                urlInputButton.gameObject.SetActive(true);

                if (altVideoURL != "" && !alturlAttempt)
                {
                    Debug.Log("attempting alt url");
                    alturlAttempt = true;
                    PlayVideo(altVideoURL);
                    yield break;
                }

                videoError = true;
                alturlAttempt = false;
            }
        }

        /// <summary>
        /// Fetches the image as a texture. On success, Update's image branch takes over and the
        /// blit draws downloadedImage. On failure only the loading UI is reset.
        /// </summary>
        IEnumerator LoadImage(string mediaUrl)
        {
            loadingSlider.value = 0.6f;
            using UnityWebRequest request = UnityWebRequestTexture.GetTexture(mediaUrl);
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.ProtocolError ||
                request.result == UnityWebRequest.Result.ConnectionError)
            {
                Debug.Log(request.error);
                loadSpinner = false;
                loadingSlider.gameObject.SetActive(false);
                urlInputButton.gameObject.SetActive(true);
            }
            else
            {
                // Download Successful
                downloadedImage = ((DownloadHandlerTexture) request.downloadHandler).texture;
                imageLoaded = true;
                // No player starts for an image, so a reload's saved position is not left for the
                // next link.
                isReload = false;
                imagePause = false;
                logText.text = "Image";
                logTextCache = logText.text;
                loadSpinner = false;
                // The countdown starts after the download, so download time does not use up any of
                // imageDuration.
                imageCountdown = imageDuration;
                loadingSlider.gameObject.SetActive(false);
                urlInputButton.gameObject.SetActive(true);
            }
        }
        /// <summary>
        /// Disposes any previous GifFrames first, downloads the raw bytes, and passes them to
        /// CreateGifFrames for background decoding that Update polls.
        /// </summary>
        IEnumerator LoadGif(string mediaUrl)
        {
            ResetFrame();
            Stream gifStream = null;

            Uri uri;
            // The link has to parse as an absolute URI, because its AbsoluteUri is what gets
            // requested.
            Uri.TryCreate(mediaUrl, UriKind.Absolute, out uri);

            using var webRequest = UnityWebRequest.Get(uri.AbsoluteUri);
            webRequest.SendWebRequest();

            while (!webRequest.isDone && string.IsNullOrEmpty(webRequest.error))
            {
                yield return null;
            }

            if (webRequest.result != UnityWebRequest.Result.ProtocolError &&
                webRequest.result != UnityWebRequest.Result.ConnectionError)
            {
                // Successfully Downloaded
                gifStream = new MemoryStream(webRequest.downloadHandler.data);
            }

            if (gifStream != null)
            {
                loadingSlider.value = 0.4f;
                CreateGifFrames(gifStream);
            }
            else
            {
                Debug.LogWarning("Can't open Gif file \"" + mediaUrl + "\" for object: " +
                                 this.gameObject.name);
                loadSpinner = false;
                loadingSlider.gameObject.SetActive(false);
                urlInputButton.gameObject.SetActive(true);

                if (altVideoURL != "" && !alturlAttempt)
                {
                    Debug.Log("attempting alt url");
                    alturlAttempt = true;
                    PlayVideo(altVideoURL);
                    yield break;
                }

                videoError = true;
                alturlAttempt = false;
            }
        }

        /// <summary>
        /// Starts an asynchronous decode whose progress Update polls. Frame textures are cached in
        /// this temp directory, the same one that the image timeout, StopButton and SkipButton
        /// delete after a GIF.
        /// </summary>
        void CreateGifFrames(Stream gifStream)
        {
            m_GifFrames = new GifFrames();
            GifFrames.Config config = new GifFrames.Config()
            {
                EnableAtlas = false,
            };
            var cachePath = Path.Combine(Application.temporaryCachePath, "UniVideoPlayer/GifCache");
            Debug.Log("GIF Cache Path: " + cachePath);
            config.CacheTextureToPath = cachePath;
            loadingSlider.value = 0.6f;
            m_GifFrames.LoadAsync(gifStream, config);
        }

        /// <summary>
        /// Disposes and drops the decoded frames. Called before each GIF download and when decoding
        /// fails.
        /// </summary>
        public void ResetFrame()
        {
            if (m_GifFrames != null)
            {
                m_GifFrames.Dispose();
                m_GifFrames = null;
            }
        }

        /// <summary>
        /// Applies the slider volume the same way Update does each frame, and does nothing while
        /// locked.
        /// </summary>
        public void AdjustVolume()
        {
            if (isLocked)
            {
                return;
            }

            if (useAVPro)
                avProVideoPlayer.AudioVolume = volumeSlider.value;
            else
                vpAudioSource.volume = volumeSlider.value;
        }

        /// <summary>
        /// Timed images pause by freezing imageCountdown. Everything else pauses the active
        /// backend, or the AudioSource in Unity audio-only mode. The buttons swap at once, before
        /// any backend event arrives.
        /// </summary>
        public void PauseButton()
        {
            if (isLocked)
            {
                return;
            }

            pauseButton.SetActive(false);
            playButton.SetActive(true);

            if ((imageLoaded || gifLoaded) && queue != null && !looping)
            {
                imagePause = true;
            }
            else if (useAVPro)
                avProVideoPlayer.Pause();
            else if(!audioOnly)
                unityVideoPlayer.Pause();
            else
                vpAudioSource.Pause();
        }

        /// <summary>
        /// After a stop the stored link is reloaded through PlayVideo, because stopped AVPro media
        /// has been closed; a paused player resumes in place. A timed image just restarts its
        /// countdown.
        /// </summary>
        public void PlayButton()
        {
            if (isLocked)
            {
                return;
            }

            pauseButton.SetActive(true);
            playButton.SetActive(false);
            if ((imageLoaded || gifLoaded) && queue != null && !looping)
            {
                imagePause = false;
            }
            else if (isStopped)
                PlayVideo(videoURL);
            else if (useAVPro)
                avProVideoPlayer.Play();
            else if(!audioOnly)
                unityVideoPlayer.Play();
            else if (isStopped)
                vpAudioSource.Play();
            else
                vpAudioSource.UnPause();
        }

        /// <summary>
        /// Stops the current media and drops the head of the queue with RemoveEntry(..., true). For
        /// a timed image the flags are cleared so that the next blit shows standby.
        /// </summary>
        public void StopButton()
        {
            if (isLocked)
            {
                return;
            }

            pauseButton.SetActive(false);
            playButton.SetActive(true);
            if ((imageLoaded || gifLoaded) && queue != null && !looping)
            {
                if (gifLoaded)
                {
                    Directory.Delete(Path.Combine(Application.temporaryCachePath, "UniVideoPlayer/GifCache"),
                        true);
                }

                imageLoaded = false;
                gifLoading = false;
                gifLoaded = false;

                if (queue != null && queue.items.Count > 0)
                    queue.RemoveEntry(queue.items[0], true);
            }
            else if (useAVPro)
            {
                avProVideoPlayer.Stop();
                avProVideoPlayer.CloseMedia();

                if (queue != null && queue.items.Count > 0)
                    queue.RemoveEntry(queue.items[0], true);
            }
            else if(!audioOnly)
            {
                unityVideoPlayer.Stop();

                if (queue != null && queue.items.Count > 0)
                    queue.RemoveEntry(queue.items[0], true);
            }
            else if (audioOnly)
            {
                vpAudioSource.Stop();

                if (queue != null && queue.items.Count > 0)
                    queue.RemoveEntry(queue.items[0], true);
            }
        }

        /// <summary>
        /// Saves the position before restarting, 0 for a link still loading; isReload is set after
        /// PlayVideo so the start handler seeks back to it.
        /// </summary>
        public void ReloadButton()
        {
            if (isLocked)
            {
                return;
            }

            // Uses the last readout value, so the restart point can be up to ten frames behind. A
            // link still loading restarts from 0.
            reloadTime = videoPlaying ? mediaTime : 0;
            if (useAVPro)
            {
                avProVideoPlayer.Stop();
                avProVideoPlayer.CloseMedia();
            }
            else
                unityVideoPlayer.Stop();


            PlayVideo(videoURL);
            isReload = true;
        }

        /// <summary>
        /// Flips the loop flag on the active output and mirrors it into looping. While AVPro is
        /// active, the AVPro flag is used even for audio-only files.
        /// </summary>
        public void LoopButton()
        {
            if (isLocked)
            {
                return;
            }

            if (useAVPro)
            {
                avProVideoPlayer.Loop = !avProVideoPlayer.Loop;
                if (avProVideoPlayer.Loop)
                {
                    loopIcon.sprite = loopSprite;
                    looping = true;
                }
                else
                {
                    loopIcon.sprite = noLoopSprite;
                    looping = false;
                }
            }
            else if(!audioOnly)
            {
                unityVideoPlayer.Loop = !unityVideoPlayer.Loop;
                if (unityVideoPlayer.Loop)
                {
                    loopIcon.sprite = loopSprite;
                    looping = true;
                }
                else
                {
                    loopIcon.sprite = noLoopSprite;
                    looping = false;
                }
            }
            else
            {
                vpAudioSource.loop = !vpAudioSource.loop;
                if (vpAudioSource.loop)
                {
                    loopIcon.sprite = loopSprite;
                    looping = true;
                }
                else
                {
                    loopIcon.sprite = noLoopSprite;
                    looping = false;
                }
            }
        }

        /// <summary>
        /// Sends the typed link; with no URL field assigned, an empty string is sent.
        /// </summary>
        public void SendButton()
        {
            if (isLocked)
            {
                return;
            }

            var newURL = "";

            if (urlInput != null)
            {
                newURL = urlInput.text;
            }

            URLInputEnter(newURL);
        }

        /// <summary>
        /// When nothing is playing, or an image or error is shown, the queue advances directly,
        /// which needs a queue assigned. Otherwise the player is moved to mediaLength so that it
        /// reaches its end, and its own finished event or the audio-end check advances the queue.
        /// </summary>
        public void SkipButton()
        {
            if (isLocked)
            {
                return;
            }

            if (isStopped || imageLoaded || gifLoaded || videoError)
            {
                if (gifLoaded)
                {
                    Directory.Delete(Path.Combine(Application.temporaryCachePath, "UniVideoPlayer/GifCache"),
                        true);
                }

                queue.FinishedCurrent(false);
                return;
            }

            if (useAVPro)
                avProVideoPlayer.Control.SeekFast(mediaLength);
            else if(!audioOnly)
                unityVideoPlayer.Seek(mediaLength);
            else
                vpAudioSource.time = (float)mediaLength;
        }

        /// <summary>
        /// The only handler that runs while locked, so it is also how the lock is released.
        /// </summary>
        public void LockButton()
        {
            isLocked = !isLocked;
            if (isLocked)
            {
                lockIcon.sprite = lockedSprite;
            }
            else
            {
                lockIcon.sprite = unlockedSprite;
            }
        }

        /// <summary>
        /// Puts the slider back without firing its events and sets the backend rate to normal
        /// speed.
        /// </summary>
        public void ResetSpeedButton()
        {
            if (isLocked) return;

            speedSlider.SetValueWithoutNotify(1);
            if (useAVPro)
                avProVideoPlayer.Control.SetPlaybackRate(1);
            else
                unityVideoPlayer.playbackSpeed = 1;
        }

        /// <summary>
        /// spatialBlend 0 is fully 2D and 1 is fully 3D. The flag flips after the values are
        /// applied, so the first press from the starting value switches the sources to 2D.
        /// </summary>
        public void AudioModeButton()
        {
            if (isLocked) return;

            if (audioSpacial)
            {
                vpAudioSource.spatialBlend = 0;
                if (avProAudioOutputL != null)
                    avProAudioOutputL.GetAudioSource().spatialBlend = 0;
                if (avProAudioOutputR != null)
                    avProAudioOutputR.GetAudioSource().spatialBlend = 0;
                audioModeIcon.sprite = headphonesSprite;
            }
            else
            {
                vpAudioSource.spatialBlend = 1;
                if (avProAudioOutputL != null)
                    avProAudioOutputL.GetAudioSource().spatialBlend = 1;
                if (avProAudioOutputR != null)
                    avProAudioOutputR.GetAudioSource().spatialBlend = 1;
                audioModeIcon.sprite = spacialSprite;
            }

            audioSpacial = !audioSpacial;
        }

        /// <summary>
        /// Runs on pointer release. Unlocked, the slider value becomes the playback rate; locked,
        /// the slider snaps back to the backend's current rate.
        /// </summary>
        public void SpeedSliderDone(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (useAVPro)
            {
                if (isLocked)
                    speedSlider.SetValueWithoutNotify(avProVideoPlayer.Control.GetPlaybackRate());
                else
                    avProVideoPlayer.Control.SetPlaybackRate(speedSlider.value);
            }
            else
            {
                if (isLocked)
                    speedSlider.SetValueWithoutNotify(unityVideoPlayer.playbackSpeed);
                else
                    unityVideoPlayer.playbackSpeed = speedSlider.value;
            }
        }

        /// <summary>
        /// Acts only while locked, snapping the slider back to the backend volume. Unlocked changes
        /// already reach the backend through Update.
        /// </summary>
        public void VolumeSliderDone(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (useAVPro)
            {
                if (isLocked)
                    volumeSlider.SetValueWithoutNotify(avProVideoPlayer.AudioVolume);
            }
            else
            {
                if (isLocked)
                    volumeSlider.SetValueWithoutNotify(vpAudioSource.volume);
            }
        }

        /// <summary>
        /// Closes all three input fields and takes altVideoURL and videoTitle from theirs, even
        /// when those are blank. Playlist links go to the playlist, other links to the queue, or
        /// straight to PlayVideo when there is no queue.
        /// </summary>
        public void URLInputEnter(string url)
        {
            if (isLocked)
            {
                return;
            }

            if (urlInput != null)
            {
                urlInput.gameObject.SetActive(false);
                urlInput.text = "";
            }

            if (altUrlInput != null)
            {
                altVideoURL = altUrlInput.text;
                altUrlInput.gameObject.SetActive(false);
                altUrlInput.text = "";
            }

            if (titleInput != null)
            {
                videoTitle = titleInput.text;
                titleInput.gameObject.SetActive(false);
                titleInput.text = "";
            }

            if (url.ToLower().Contains(".playlist") && playlist != null)
            {
                Debug.Log("Playlist being added");
                playlist.ReloadRemotePlaylist(url);
                // The current status is saved before the temporary message, so Update restores it
                // after 3 seconds.
                logTextCache = logText.text;
                logText.text = "Playlist Loaded";
                logCacheCooldown = 3f;
                // The queue is started only when the player is idle: stopped, and either no image
                // is up or a timed image has run out while not looping. For a playlist the queue
                // must still be empty.
                if (queue != null && isStopped &&
                    (!(imageLoaded || gifLoaded) || (!(imageCountdown > 0f) && !looping)) &&
                    queue.items.Count == 0)
                {
                    queue.FinishedCurrent(true);
                }
            }
            else
            {
                logTextCache = logText.text;
                if (queue != null)
                {
                    queue.AddEntry(url, altVideoURL, videoTitle);
                    logTextCache = logText.text;
                    logText.text = "Media Added to Queue";
                    logCacheCooldown = 3f;
                    // After AddEntry, a count of exactly 1 means the new link is the only entry.
                    // With one video already queued the count is 2, so the new link waits its
                    // turn.
                    if (isStopped &&
                        (!(imageLoaded || gifLoaded) || (!(imageCountdown > 0f) && !looping)) &&
                        queue.items.Count == 1)
                    {
                        queue.FinishedCurrent(true);
                    }
                }
                else
                {
                    PlayVideo(url);
                }
            }
        }

        /// <summary>
        /// Toggles the URL field and closes the other two. Through these three buttons, at most one
        /// input field is open at a time.
        /// </summary>
        public void URLInputButton()
        {
            if (isLocked)
            {
                return;
            }

            if (altUrlInput != null && altUrlInput.gameObject.activeSelf)
            {
                altUrlInput.gameObject.SetActive(false);
            }

            if (titleInput != null && titleInput.gameObject.activeSelf)
            {
                titleInput.gameObject.SetActive(false);
            }

            if (urlInput != null)
            {
                if (urlInput.gameObject.activeSelf)
                {
                    urlInput.gameObject.SetActive(false);
                }
                else
                {
                    urlInput.gameObject.SetActive(true);
                }
            }
        }

        public void AltURLInputButton()
        {
            if (isLocked)
            {
                return;
            }

            if (urlInput != null && urlInput.gameObject.activeSelf)
            {
                urlInput.gameObject.SetActive(false);
            }

            if (titleInput != null && titleInput.gameObject.activeSelf)
            {
                titleInput.gameObject.SetActive(false);
            }

            if (altUrlInput != null)
            {
                if (altUrlInput.gameObject.activeSelf)
                {
                    altUrlInput.gameObject.SetActive(false);
                }
                else
                {
                    altUrlInput.gameObject.SetActive(true);
                }
            }
        }

        public void TitleInputButton()
        {
            if (isLocked)
            {
                return;
            }


            if (urlInput != null && urlInput.gameObject.activeSelf)
            {
                urlInput.gameObject.SetActive(false);
            }

            if (altUrlInput != null && altUrlInput.gameObject.activeSelf)
            {
                altUrlInput.gameObject.SetActive(false);
            }

            if (titleInput != null)
            {
                if (titleInput.gameObject.activeSelf)
                {
                    titleInput.gameObject.SetActive(false);
                }
                else
                {
                    titleInput.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Ignored while locked, while an error is shown, and for a stopped image that has no
        /// timer. Audio-only files always pass the second check.
        /// </summary>
        public void SeekSliderDone(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (isLocked)
                return;
            if (!audioOnly &&
                (((imageLoaded || gifLoaded) && (queue == null || looping) && isStopped) || videoError))
                return;

            if ((imageLoaded || gifLoaded) && queue != null && !looping)
            {
                // For a timed image the seek rewrites the countdown. A value of 0.25 with a 15 s
                // duration leaves 11.25 s, and the readout then shows 3.75 s elapsed.
                imageCountdown = (float)(mediaLength - seekSlider.value * mediaLength);
            }
            else if (useAVPro)
            {
                // Backends take seconds: a value of 0.5 on a 200 s file seeks to 100 s.
                avProVideoPlayer.Control.SeekFast(seekSlider.value * mediaLength);
            }
            else if(!audioOnly)
            {
                unityVideoPlayer.Seek(seekSlider.value * mediaLength);
            }
            else if (audioOnly)
            {
                vpAudioSource.time = (float)(seekSlider.value * mediaLength);
            }
        }

        /// <summary>
        /// Assigning the value while locked raises onValueChanged again. The index then equals
        /// lastVPDropdownIndex, so that second call only returns.
        /// </summary>
        public void VideoPlayerChange(int index)
        {
            if (isLocked)
            {
                if (index != lastVPDropdownIndex)
                    videoPlayerDropdown.value = lastVPDropdownIndex;
                return;
            }

            lastVPDropdownIndex = index;
            if (videoPlayerDropdown.options[index].text == "AVPro")
            {
                // Current pause and stop state is saved before the reload so the start handler can
                // restore it on the new backend; only a player stopped after playing counts as
                // stopped, not a link still loading or an image or GIF.
                wasPaused = isPaused;
                wasStopped = isStopped && videoPlaying && !(imageLoaded || gifLoaded);
                // Turns one backend's components off and the other's on before reloading, so that
                // only one of them renders and plays sound.
                unityVideoPlayer.SetEnabled(false);
                avProVideoPlayer.enabled = true;
                avProAudioOutput.enabled = true;
                if (avProAudioOutputL != null)
                    avProAudioOutputL.gameObject.SetActive(true);
                if (avProAudioOutputR != null)
                    avProAudioOutputR.gameObject.SetActive(true);
                avProRTRT.enabled = true;

                useAVPro = true;

                avProVideoPlayer.AudioVolume = volumeSlider.value;
                // ReloadButton runs after useAVPro has been flipped, so its stop and PlayVideo act
                // on the newly chosen backend. The start handler later seeks to the saved position
                // and reapplies wasPaused and wasStopped.
                ReloadButton();
                // Loop and speed are copied from the backend being left, so those settings carry
                // over to the new one.
                avProVideoPlayer.Loop = unityVideoPlayer.Loop;
                avProVideoPlayer.Control.SetPlaybackRate(speedSlider.value);
            }

            if (videoPlayerDropdown.options[index].text == "Unity Video")
            {
                wasPaused = isPaused;
                wasStopped = isStopped && videoPlaying && !(imageLoaded || gifLoaded);
                unityVideoPlayer.SetEnabled(true);
                avProVideoPlayer.enabled = false;
                avProAudioOutput.enabled = false;
                if (avProAudioOutputL != null)
                    avProAudioOutputL.gameObject.SetActive(false);
                if (avProAudioOutputR != null)
                    avProAudioOutputR.gameObject.SetActive(false);
                avProRTRT.enabled = false;

                useAVPro = false;

                vpAudioSource.volume = volumeSlider.value;
                ReloadButton();
                unityVideoPlayer.Loop = avProVideoPlayer.Loop;
                unityVideoPlayer.playbackSpeed = speedSlider.value;
            }

            videoPlayerDropdown.gameObject.GetComponent<UI.UniVideoDropdownFix>().Changed();
        }

        /// <summary>
        /// The next Blit reads this size; Full makes the encoded 3D mode negative in the shader
        /// data.
        /// </summary>
        public void _3DWidthButton()
        {
            if (isLocked)
            {
                return;
            }

            if (_3dModeSize == TV3DModeSize.Half)
            {
                _3dModeSize = TV3DModeSize.Full;
                _3dWidthIcon.sprite = _3dWidthFullSprite;
            }
            else
            {
                _3dModeSize = TV3DModeSize.Half;
                _3dWidthIcon.sprite = _3dWidthHalfSprite;
            }
        }

        /// <summary>
        /// Maps the option text to a mode, and any text not listed becomes NONE. Blit reads the
        /// mode on the next frame.
        /// </summary>
        public void _3DModeChange(int index)
        {
            if (isLocked)
            {
                if (index != last3dModeDropdownIndex)
                    _3dModeDropdown.value = last3dModeDropdownIndex;
                return;
            }

            last3dModeDropdownIndex = index;
            switch (_3dModeDropdown.options[index].text)
            {
                case "Side by Side":
                    _3dMode = TV3DMode.SBS;
                    break;
                case "Side by Side Swapped":
                    _3dMode = TV3DMode.SBS_SWAP;
                    break;
                case "Over Under":
                    _3dMode = TV3DMode.OVUN;
                    break;
                case "Over Under Swapped":
                    _3dMode = TV3DMode.OVUN_SWAP;
                    break;
                case "No 3D":
                default:
                    _3dMode = TV3DMode.NONE;
                    break;
            }

            _3dModeDropdown.gameObject.GetComponent<UI.UniVideoDropdownFix>().Changed();
        }

        /// <summary>
        /// Kills a resolver process that is still running and frees the decoded GIF frames before
        /// the application exits.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (ytdlpProcess != null && !ytdlpProcess.HasExited)
                ytdlpProcess.Kill();
            if (m_GifFrames != null)
            {
                m_GifFrames.Dispose();
                m_GifFrames = null;
            }
        }
        
        /// <summary>
        /// Draws the chosen source into _globalTexture, scaled to fit its aspect. The audioOnly
        /// parameter hides the field of the same name, so inside this method it means the audio
        /// placeholder mode was picked.
        /// </summary>
        private void Blit(bool standby, bool audioOnly, bool error, bool imageLoad)
        {
            blitTexture = GetVideoTexture(standby, audioOnly, error, imageLoad);

            if (standby)
            {
                blitTexture = standbyTexture;
            }

            if (error)
            {
                blitTexture = videoErrorTexture;
            }

            if (audioOnly)
            {
                blitTexture = audioOnlyTexture;
            }
            
            var blitTextureValid = blitTexture != null;
            
            _sourceTextureWidth = blitTextureValid ? blitTexture.width : 16;
            _sourceTextureHeight = blitTextureValid ? blitTexture.height : 16;

            // Blit to render texture
            float renderAspectRatio = blitTextureValid
                ? ((float) blitTexture.width / blitTexture.height)
                : Screen.width / (float) Screen.height;
            float targetAspectRatio = (_globalTexture != null)
                ? (float) _globalTexture.width / _globalTexture.height
                : Screen.width / (float) Screen.height;
            blitScale = Vector2.one;
            blitOffset = Vector2.zero;

            // 3:2 into 16:9   3/2 < 16/9
            // 16/9 into 4:3   16/9 > 4/3
            if(renderAspectRatio > targetAspectRatio)
            {
                if (_3dMode == TV3DMode.NONE)
                {
                    // Example of 16:9 into 4:3: 1.778 / 1.333 gives scale.y 1.333 and offset.y
                    // -0.167, centring the picture vertically. Side-by-side halves this to 0.667
                    // with offset 0.167, while over-under keeps scale 1 and offset 0.
                    blitScale.y =   renderAspectRatio / targetAspectRatio;
                    blitOffset.y =  (1-blitScale.y)/2;
                }
                else if (_3dMode == TV3DMode.SBS || _3dMode == TV3DMode.SBS_SWAP)
                {
                    blitScale.y = renderAspectRatio / targetAspectRatio / 2;
                    blitOffset.y = (1-blitScale.y)/2;
                }
            }
            else
            {
                if (_3dMode == TV3DMode.NONE)
                {
                    // Example of 3:2 into 16:9: 1.778 / 1.5 gives scale.x 1.185 and offset.x
                    // -0.093. Over-under halves this to 0.593 with offset 0.204, and side-by-side
                    // keeps scale 1. Equal aspects give scale 1 and offset 0.
                    blitScale.x = targetAspectRatio / renderAspectRatio;
                    blitOffset.x = (1-blitScale.x)/2;
                }
                else if (_3dMode == TV3DMode.OVUN || _3dMode == TV3DMode.OVUN_SWAP)
                {
                    blitScale.x = targetAspectRatio / renderAspectRatio / 2;
                    blitOffset.x = (1-blitScale.x)/2;
                }
            }

            // With nothing to draw, the target is released, which drops its contents until a later
            // blit with a texture recreates it.
            if (!blitTextureValid)
            {
                // clear render texture
                if (_globalTexture.IsCreated())
                {
                    _globalTexture.Release();
                }
            }
            else
            {
                if (!_globalTexture.IsCreated())
                {
                    _globalTexture.Create();
                }

                // Real video frames use the plain material and never receive _ScaleOffset. Every
                // placeholder, image and GIF uses the offset material with the fit computed above.
                if (videoOn)
                {
                    blitMaterial = blitNormalMaterial;
                }
                else
                {
                    blitMaterial = blitOffsetMaterial;
                }
                
                Vector4 scaleOffset = new Vector4(blitScale.x, blitScale.y, blitOffset.x, blitOffset.y);
                // A mode with integer value n is stored as n for Half and -n for Full, so one
                // matrix entry carries both the 3D mode and its width.
                int encoded3dMode = (int)_3dMode;
                if(_3dModeSize == TV3DModeSize.Full)
                    encoded3dMode *= -1;
                shaderVideoData.m30 = encoded3dMode;
                if(!videoOn)
                    blitMaterial.SetVector("_ScaleOffset", scaleOffset);
                blitMaterial.SetTexture("_SrcTex", blitTexture);

                // Force linear space off for audio-only, error, standby and image modes
                if (standby | error | audioOnly | imageLoad || gifLoaded)
                    blitMaterial.SetInteger("_ToLinear", 0);
                else
                    blitMaterial.SetInteger("_ToLinear", 1);

                // The frame is drawn first, then both matrix destinations are refreshed, so
                // shaders read the 3D mode that was used for this frame.
                Graphics.Blit(blitTexture, _globalTexture, blitMaterial);
                Shader.SetGlobalMatrix(shaderNameGlobal_Udon_VideoData, shaderVideoData);
                _videoMat.SetMatrix(shaderName_VideoData, shaderVideoData);
            }
        }
        
        /// <summary>
        /// Returns the texture for the chosen mode, falling back to standbyTexture when that
        /// texture is null. For a GIF it advances frames by elapsed time and keeps the previous
        /// frame while the next one is not ready.
        /// </summary>
        private Texture GetVideoTexture(bool standby, bool audioOnly, bool error, bool imageLoad)
        {
            Texture vid = null;

            if (standby)
            {
                vid = standbyTexture;
            }
            else if (error)
            {
                vid = videoErrorTexture;
            }
            else if (audioOnly)
            {
                vid = audioOnlyTexture;
            }
            else if (imageLoad && !gifLoaded)
            {
                vid = downloadedImage;
            }
            else if (imageLoad && gifLoaded)
            {
                // If the delay is 0.1 s and frames take 0.016 s, the seventh frame reaches 0.112
                // and advances, carrying 0.012 over. The comparison uses the delay of the frame
                // being left, and ApplyFrame then loads the new frame's delay.
                m_Timer += Time.deltaTime;
                if (m_Timer >= m_CurrentDelay)
                {
                    m_Timer -= m_CurrentDelay;
                    // The index wraps around the frame count: with 4 frames, index 3 advances to
                    // 0.
                    m_CurrentFrameIndex = (m_CurrentFrameIndex + 1) % m_GifFrames.GetFrameCount();
                    vid = ApplyFrame(m_CurrentFrameIndex);
                }

                if (vid != null)
                {
                    lastGifFrame = vid;
                }
                else
                {
                    vid = lastGifFrame;
                }
            }
            else
            {
                // For live video the material's current _SrcTex is used again, so whatever texture
                // was last assigned there is drawn.
                vid = blitMaterial.GetTexture("_SrcTex");
            }

            if (vid == null)
            {
                vid = standbyTexture;
            }
            
            return vid;
        }
        
        /// <summary>
        /// Returns null when GifFrames has no texture for that frame yet, which leaves
        /// m_CurrentDelay unchanged and makes GetVideoTexture keep the last frame.
        /// </summary>
        private Texture ApplyFrame(int frameIndex)
        {
            Texture2D frameTexture;
            int outFrameIndex, xCanvasSize, yCanvasSize, zCanvasSize;

            if (!m_GifFrames.GetFrameTexture(frameIndex, out frameTexture, out outFrameIndex, out xCanvasSize,
                    out yCanvasSize, out zCanvasSize))
            {
                return null;
            }

            m_GifFrames.GetFrameDelay(frameIndex, out m_CurrentDelay);

            return frameTexture;
        }
    }
}
