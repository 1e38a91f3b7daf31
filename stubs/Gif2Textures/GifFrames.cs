// Stand-in for Gif2Textures, a commercial GIF decoder: a small working replacement that decodes the
// GIF with ffmpeg on a worker thread, writes each frame under Config.CacheTextureToPath, and answers
// frame count, frame textures of the GIF's size and each frame's delay in seconds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Gif2Textures
{
    public class GifFrames : IDisposable
    {
        public enum LoadingState
        {
            NotLoaded,
            Loading,
            Success,
            Error
        }

        public class Config
        {
            public bool EnableAtlas;
            public string CacheTextureToPath;
        }

        private volatile LoadingState m_state = LoadingState.NotLoaded;
        private List<Texture2D> m_frames = new List<Texture2D>();
        private List<float> m_delays = new List<float>();

        public void LoadAsync(Stream stream, Config config)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            m_state = LoadingState.Loading;
            Task.Run(() => Decode(bytes.ToArray(), config.CacheTextureToPath));
        }

        private void Decode(byte[] data, string cachePath)
        {
            try
            {
                Directory.CreateDirectory(cachePath);
                string source = Path.Combine(cachePath, "source.gif");
                File.WriteAllBytes(source, data);
                MediaInfo info = MediaProbe.Probe(source);
                if (info == null || info.format != "gif")
                {
                    m_state = LoadingState.Error;
                    return;
                }

                string delays = MediaProbe.Run("ffprobe", "-v", "error", "-select_streams", "v", "-show_entries",
                    "frame=duration_time,pkt_duration_time", "-of", "csv=p=0", source) ?? "";
                MediaProbe.Run("ffmpeg", "-v", "error", "-y", "-i", source, "-vsync", "0", Path.Combine(cachePath, "frame_%04d.png"));
                var frames = new List<Texture2D>();
                var frameDelays = new List<float>();
                foreach (var line in delays.Split('\n').Where(l => l.Trim().Length > 0))
                {
                    string value = line.Split(',').FirstOrDefault(v => v.Trim().Length > 0 && v.Trim() != "N/A");
                    frameDelays.Add(value == null ? 0.1f : float.Parse(value, CultureInfo.InvariantCulture));
                    frames.Add(new Texture2D(info.width, info.height) { name = $"frame_{frames.Count + 1:0000}.png" });
                }

                m_frames = frames;
                m_delays = frameDelays;
                m_state = frames.Count > 0 ? LoadingState.Success : LoadingState.Error;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(e);
                m_state = LoadingState.Error;
            }
        }

        public LoadingState GetCurrentLoadingState()
        {
            return m_state;
        }

        public int GetFrameCount()
        {
            return m_frames.Count;
        }

        public bool GetFrameTexture(int frameIndex, out Texture2D texture, out int outFrameIndex, out int xCanvasSize,
            out int yCanvasSize, out int zCanvasSize)
        {
            bool valid = frameIndex >= 0 && frameIndex < m_frames.Count;
            texture = valid ? m_frames[frameIndex] : null;
            outFrameIndex = frameIndex;
            xCanvasSize = texture?.width ?? 0;
            yCanvasSize = texture?.height ?? 0;
            zCanvasSize = valid ? 1 : 0;
            return valid;
        }

        public bool GetFrameDelay(int frameIndex, out float delay)
        {
            bool valid = frameIndex >= 0 && frameIndex < m_delays.Count;
            delay = valid ? m_delays[frameIndex] : 0f;
            return valid;
        }

        public void Dispose()
        {
            m_frames = new List<Texture2D>();
            m_delays = new List<float>();
            m_state = LoadingState.NotLoaded;
        }
    }
}
