// Stand-in for Unity's sound and video devices (AudioClip, AudioSource, VideoPlayer): they keep
// time as real players would, with lengths and picture sizes probed from the real media; no sound
// is played and no frame decoded, the frame texture being a placeholder named after the media.
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        OGGVORBIS,
        WAV
    }

    public class AudioClip : Object
    {
        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend = 1f;
        public bool loop;

        private double m_time;

        public float time { get => (float)m_time; set => m_time = value; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            time = 0f;
            isPlaying = clip != null;
        }

        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        private void Update()
        {
            // At the end of a clip that does not loop, it stops with time left at the length.
            if (isPlaying && MediaProbe.Advance(ref m_time, clip.length, 1f, loop) && !loop)
                isPlaying = false;
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        APIOnly,
        MaterialOverride
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event ErrorEventHandler errorReceived;
        public event EventHandler loopPointReached;

        public VideoRenderMode renderMode = VideoRenderMode.MaterialOverride;
        public Renderer targetMaterialRenderer;
        public string targetMaterialProperty = "_MainTex";
        public bool isLooping;
        public float playbackSpeed = 1f;

        private string m_url = "";
        private Task<MediaInfo> m_probe;
        private MediaInfo m_info;
        private double m_time;

        public string url
        {
            get => m_url;
            set
            {
                Stop();
                m_url = value;
            }
        }

        public bool isPrepared => m_info != null;
        public bool isPlaying { get; private set; }
        public double time { get => m_time; set => m_time = value; }
        public double length => m_info?.duration ?? 0;
        public Texture texture { get; private set; }

        public void Prepare()
        {
            if (m_probe != null || m_info != null) return;
            string probed = m_url;
            m_probe = Task.Run(() => MediaProbe.ProbePlayable(probed));
        }

        /// <summary>
        /// Does nothing until Prepare has finished, where Unity's Play prepares an unprepared
        /// player first and then plays it.
        /// </summary>
        public void Play()
        {
            if (isPrepared)
                isPlaying = true;
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = false;
            time = 0;
            m_probe = null;
            m_info = null;
            texture = null;
        }

        private void Update()
        {
            if (m_probe != null && m_probe.IsCompleted)
            {
                m_info = m_probe.Result;
                m_probe = null;
                if (m_info == null)
                    errorReceived?.Invoke(this, "Cannot read media: " + m_url);
                else if (m_info.hasPicture)
                    texture = new Texture2D(m_info.width, m_info.height) { name = MediaProbe.NameOf(m_url) };
            }

            if (isPlaying && MediaProbe.Advance(ref m_time, length, playbackSpeed, isLooping))
            {
                isPlaying = isLooping;
                loopPointReached?.Invoke(this);
            }

            if (texture != null && renderMode == VideoRenderMode.MaterialOverride && targetMaterialRenderer != null)
                targetMaterialRenderer.sharedMaterial.SetTexture(targetMaterialProperty, texture);
        }
    }
}
