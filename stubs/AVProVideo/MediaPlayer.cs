// Stand-in for AVPro Video (RenderHeads.Media.AVProVideo), a commercial video renderer: a plain
// player with the members UniVideo calls. It keeps time as a real player would, with length and
// picture size probed from the real media, and raises its events on the main thread in Update.
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace RenderHeads.Media.AVProVideo
{
    public enum MediaPathType
    {
        AbsolutePathOrURL
    }

    public class MediaPath
    {
        public MediaPath(string path, MediaPathType pathType)
        {
            Path = path;
            PathType = pathType;
        }

        public string Path { get; }
        public MediaPathType PathType { get; }
    }

    public enum ErrorCode
    {
        None,
        LoadFailed,
        DecodeFailed
    }

    public class MediaPlayerEvent : UnityEvent<MediaPlayer, MediaPlayerEvent.EventType, ErrorCode>
    {
        public enum EventType
        {
            MetaDataReady,
            ReadyToPlay,
            Started,
            FirstFrameReady,
            FinishedPlaying,
            Closing,
            Error,
            Paused,
            Unpaused
        }
    }

    public class VideoTrack
    {
    }

    public interface IMediaInfo
    {
        double GetDuration();
    }

    public interface IMediaControl
    {
        double GetCurrentTime();
        void SeekFast(double time);
        void SetPlaybackRate(float rate);
        float GetPlaybackRate();
    }

    public interface IVideoTracks
    {
        VideoTrack GetActiveVideoTrack();
    }

    public class MediaPlayer : Behaviour, IMediaInfo, IMediaControl, IVideoTracks
    {
        public bool Loop;
        public float AudioVolume = 1f;
        public MediaPlayerEvent Events = new MediaPlayerEvent();

        private readonly List<(MediaPlayerEvent.EventType, ErrorCode)> pending = new List<(MediaPlayerEvent.EventType, ErrorCode)>();
        private Task<MediaInfo> m_probe;
        private MediaInfo m_info;
        private bool m_playing;
        private bool m_paused;
        private bool m_started;
        private double m_time;
        private float m_rate = 1f;

        public MediaPath MediaPath { get; private set; }
        public bool MediaOpened => m_info != null;
        public IMediaInfo Info => this;
        public IMediaControl Control => this;
        public IVideoTracks VideoTracks => this;
        internal Texture CurrentTexture { get; private set; }

        public void SetMediaPath(MediaPath path)
        {
            MediaPath = path;
        }

        /// <summary>
        /// The autoPlay argument is ignored in this stub, so nothing plays until Play is called,
        /// unlike AVPro, which starts playback by itself once the media is ready when autoPlay is
        /// true.
        /// </summary>
        public bool OpenMedia(bool autoPlay)
        {
            Reset();
            string path = MediaPath?.Path ?? "";
            m_probe = Task.Run(() => MediaProbe.ProbePlayable(path));
            return true;
        }

        public void CloseMedia()
        {
            Reset();
            pending.Add((MediaPlayerEvent.EventType.Closing, ErrorCode.None));
        }

        public void Play()
        {
            if (!MediaOpened) return;
            if (!m_started)
                pending.Add((MediaPlayerEvent.EventType.Started, ErrorCode.None));
            else if (m_paused)
                pending.Add((MediaPlayerEvent.EventType.Unpaused, ErrorCode.None));
            m_started = true;
            m_playing = true;
            m_paused = false;
        }

        public void Pause()
        {
            if (!m_playing) return;
            m_playing = false;
            m_paused = true;
            pending.Add((MediaPlayerEvent.EventType.Paused, ErrorCode.None));
        }

        public void Stop()
        {
            m_playing = false;
        }

        public double GetDuration() => m_info?.duration ?? 0;
        public double GetCurrentTime() => m_time;
        public void SeekFast(double time) => m_time = time;
        public void SetPlaybackRate(float rate) => m_rate = rate;
        public float GetPlaybackRate() => m_rate;
        public VideoTrack GetActiveVideoTrack() => CurrentTexture != null ? new VideoTrack() : null;

        private void Reset()
        {
            m_probe = null;
            m_info = null;
            CurrentTexture = null;
            m_playing = m_paused = m_started = false;
            m_time = 0;
        }

        private void Update()
        {
            if (m_probe != null && m_probe.IsCompleted)
            {
                m_info = m_probe.Result;
                m_probe = null;
                if (m_info == null)
                {
                    pending.Add((MediaPlayerEvent.EventType.Error, ErrorCode.LoadFailed));
                }
                else
                {
                    if (m_info.hasPicture)
                        CurrentTexture = new Texture2D(m_info.width, m_info.height) { name = MediaProbe.NameOf(MediaPath.Path) };
                    pending.Add((MediaPlayerEvent.EventType.MetaDataReady, ErrorCode.None));
                    pending.Add((MediaPlayerEvent.EventType.ReadyToPlay, ErrorCode.None));
                }
            }

            if (m_playing && MediaProbe.Advance(ref m_time, GetDuration(), m_rate, Loop) && !Loop)
            {
                m_playing = false;
                pending.Add((MediaPlayerEvent.EventType.FinishedPlaying, ErrorCode.None));
            }

            var raised = pending.ToArray();
            pending.Clear();
            foreach (var (eventType, code) in raised)
                Events.Invoke(this, eventType, code);
        }
    }

    /// <summary>
    /// While enabled, writes the player's current frame into the target material's texture
    /// property each frame.
    /// </summary>
    public class ResolveToRenderTexture : Behaviour
    {
        public MediaPlayer MediaPlayer;
        public Material TargetMaterial;
        public string TargetProperty = "_SrcTex";

        private void Update()
        {
            if (MediaPlayer != null && MediaPlayer.CurrentTexture != null)
                TargetMaterial.SetTexture(TargetProperty, MediaPlayer.CurrentTexture);
        }
    }

    public class AudioOutput : Behaviour
    {
        public AudioSource GetAudioSource()
        {
            return GetComponent<AudioSource>();
        }
    }
}
