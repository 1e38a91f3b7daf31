using UnityEngine;
using UnityEngine.Video;

namespace Pribevia.UniVideo
{
    /// <summary>
    /// Wraps the VideoPlayer beside it and raises the state events UniVideo listens to.
    /// </summary>
    [AddComponentMenu("Pribevia/Video Player Extended")]
    public class VideoPlayerExtended : MonoBehaviour
    {
        public event VideoPlayer.EventHandler started;
        public event VideoPlayer.EventHandler paused;
        public event VideoPlayer.EventHandler unpaused;
        public event VideoPlayer.EventHandler stopped;
        public event VideoPlayer.EventHandler ended;
        public event VideoPlayer.ErrorEventHandler errorReceived;

        private VideoPlayer m_videoPlayer;
        private bool m_started = false;
        private bool m_paused = false;

        /// <summary>
        /// The VideoPlayer on the same object, hooked up on first use.
        /// </summary>
        private VideoPlayer videoPlayer
        {
            get
            {
                if (m_videoPlayer == null)
                {
                    m_videoPlayer = GetComponent<VideoPlayer>();
                    m_videoPlayer.errorReceived += (source, message) => errorReceived?.Invoke(source, message);
                    m_videoPlayer.loopPointReached += VideoPlayer_loopPointReached;
                }

                return m_videoPlayer;
            }
        }

        public string url { get => videoPlayer.url; set => videoPlayer.url = value; }
        public bool prepared => videoPlayer.isPrepared;
        public double time => videoPlayer.time;
        public double length => videoPlayer.length;
        public bool hasVideo => videoPlayer.texture != null;
        public bool Loop { get => videoPlayer.isLooping; set => videoPlayer.isLooping = value; }
        public float playbackSpeed { get => videoPlayer.playbackSpeed; set => videoPlayer.playbackSpeed = value; }

        public void Prepare()
        {
            m_started = false;
            m_paused = false;
            videoPlayer.Prepare();
        }

        /// <summary>
        /// A play after pause raises unpaused; the first play after prepare raises started on the
        /// next Update.
        /// </summary>
        public void Play()
        {
            videoPlayer.Play();
            if (!videoPlayer.isPlaying)
                return;

            if (m_started && m_paused)
                unpaused?.Invoke(videoPlayer);

            m_paused = false;
        }

        /// <summary>
        /// Raises started once the player has begun playing after prepare, as a player raises its
        /// own events.
        /// </summary>
        private void Update()
        {
            if (!m_started && videoPlayer.isPlaying)
            {
                m_started = true;
                started?.Invoke(videoPlayer);
            }
        }

        public void Pause()
        {
            videoPlayer.Pause();
            m_paused = true;
            paused?.Invoke(videoPlayer);
        }

        public void Stop()
        {
            videoPlayer.Stop();
            m_started = false;
            m_paused = false;
            stopped?.Invoke(videoPlayer);
        }

        public void Seek(double seekTime)
        {
            videoPlayer.time = seekTime;
        }

        /// <summary>
        /// Enables or disables this component and its VideoPlayer together.
        /// </summary>
        public void SetEnabled(bool value)
        {
            enabled = value;
            videoPlayer.enabled = value;
        }

        private void VideoPlayer_loopPointReached(VideoPlayer source)
        {
            if (source.isLooping)
                return;

            m_started = false;
            ended?.Invoke(source);
        }
    }
}
