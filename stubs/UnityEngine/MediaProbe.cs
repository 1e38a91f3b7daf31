// Part of the engine stand-in: reads a media file's or link's length, picture size and format with
// ffprobe (Debian's ffmpeg), and keeps a play position, for the sound, video, texture, AVPro and GIF
// stand-ins.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    internal class MediaInfo
    {
        public double duration;
        public int width;
        public int height;
        public string format = "";

        public bool hasPicture => width > 0;
    }

    internal static class MediaProbe
    {
        /// <summary>Null when the input cannot be read as media.</summary>
        public static MediaInfo Probe(string input)
        {
            if (input.Length == 0) return null;
            string output = Run("ffprobe", "-v", "error", "-show_entries",
                "format=duration,format_name:stream=codec_type,width,height:stream_disposition=attached_pic",
                "-of", "default=nw=1", input);
            if (output == null) return null;

            var media = new MediaInfo();
            bool video = false;
            int width = 0, height = 0;
            foreach (var line in (output + "\ncodec_type=end").Split('\n'))
            {
                string[] pair = line.Trim().Split('=', 2);
                if (pair.Length < 2) continue;
                switch (pair[0])
                {
                    case "codec_type":
                        // A stream ends where the next begins; the first real picture stream counts.
                        if (video && media.width == 0)
                        {
                            media.width = width;
                            media.height = height;
                        }

                        video = pair[1] == "video";
                        width = height = 0;
                        break;
                    case "width":
                        int.TryParse(pair[1], out width);
                        break;
                    case "height":
                        int.TryParse(pair[1], out height);
                        break;
                    case "DISPOSITION:attached_pic":
                        video &= pair[1] == "0";
                        break;
                    case "format_name":
                        media.format = pair[1];
                        break;
                    case "duration":
                        double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out media.duration);
                        break;
                }
            }

            return media;
        }

        /// <summary>As Probe, but still images and GIFs, which a video player cannot open, read null.</summary>
        public static MediaInfo ProbePlayable(string input)
        {
            MediaInfo info = Probe(input);
            return info == null || info.format.EndsWith("_pipe") || info.format == "gif" || info.format == "image2" ? null : info;
        }

        /// <summary>Runs an ffmpeg tool; its standard output, or null when it fails.</summary>
        public static string Run(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            var errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            errors.Wait();
            return process.ExitCode == 0 ? output : null;
        }

        /// <summary>
        /// Moves a play position on by one frame; true when it reached the end, where it wraps
        /// when looping and stays at the end otherwise.
        /// </summary>
        public static bool Advance(ref double time, double length, float rate, bool loop)
        {
            time += Time.deltaTime * rate;
            if (time < length) return false;
            time = !loop ? length : length > 0 ? time % length : 0;
            return true;
        }

        public static MediaInfo ProbeBytes(byte[] data)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, data);
                return Probe(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>The file name a link ends in, for naming placeholder frames.</summary>
        public static string NameOf(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath))
                : Path.GetFileName(url);
        }
    }
}
