/*
 * Shared fixtures for the media tests. On first use it renders small clips, a tone, a still and a
 * GIF with ffmpeg into a per-process temp folder, and serves that folder over HTTP on a free
 * loopback port. NewScene and IdleScene build player scenes pointed at the repository's yt-dlp
 * script. The extension methods step a scene frame by frame, wait for conditions and read back
 * what it shows or has saved. Touching any static member first runs the static constructor, and
 * with it ffmpeg and the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using UniVideoExample;
using UnityEngine;

namespace UniVideo.Tests
{
    /// <summary>
    /// Small media made with ffmpeg, served by an in-process HTTP server on loopback; a query
    /// ?type=X overrides the Content-Type (none sends none), ?fail=get fails GET but not HEAD.
    /// </summary>
    public static class TestMedia
    {
        /// <summary>
        /// The process id keeps concurrent test processes from sharing or overwriting each other's
        /// media.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "univideo-tests-" + Environment.ProcessId);
        public static readonly string Base;

        static TestMedia()
        {
            Directory.CreateDirectory(Folder);
            // The sizes and lengths made here are what the tests assert, such as the GIF's 120x160
            // frames and the 1.5 s tone.
            Make("wide.mp4", "-f lavfi -i testsrc=size=640x360:rate=10 -t 2 -pix_fmt yuv420p");
            Make("narrow.mp4", "-f lavfi -i testsrc=size=240x320:rate=10 -t 1.5 -pix_fmt yuv420p");
            Make("tone.wav", "-f lavfi -i sine=frequency=440 -t 1.5");
            Make("tone.mp3", "-f lavfi -i sine=frequency=440 -t 1.5");
            Make("still.png", "-f lavfi -i testsrc=size=400x100 -frames:v 1");
            Make("anim.gif", "-f lavfi -i testsrc=size=120x160:rate=5 -t 1");
            File.WriteAllText(Path.Combine(Folder, "note.txt"), "not media");

            // Binding to port 0 lets the system pick a free port; that listener is stopped at once
            // so HttpListener can take the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(Base);
            listener.Start();
            // Serving runs on a worker for the rest of the process; nothing stops it.
            Task.Run(() => Serve(listener));
        }

        public static string Url(string file) => Base + file;

        private static void Make(string file, string input)
        {
            string path = Path.Combine(Folder, file);
            // An existing file is kept, so a leftover folder with the same name is reused without
            // running ffmpeg again.
            if (File.Exists(path)) return;
            // -v error keeps ffmpeg quiet except for errors, -y overwrites, and the output format
            // follows the file's extension; ffmpeg is looked up on PATH.
            var info = new ProcessStartInfo("ffmpeg", $"-v error -y {input} {path}") { UseShellExecute = false };
            using var process = Process.Start(info);
            process.WaitForExit();
        }

        /// <summary>
        /// Content-Type by extension, used only when the request has no ?type; a file with any
        /// other extension can be served only when a type is given.
        /// </summary>
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            [".mp4"] = "video/mp4", [".wav"] = "audio/x-wav", [".mp3"] = "audio/mpeg", [".png"] = "image/png",
            [".gif"] = "image/gif", [".txt"] = "text/plain", [".playlist"] = "text/plain"
        };

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                // GetContext blocks until the next request, and each request is handled fully
                // before the next is taken, so requests are served one at a time.
                var context = listener.GetContext();
                // The URL path maps straight to a file in Folder and leaves out the query, so
                // anim.gif?fail=get still names anim.gif.
                string path = Path.Combine(Folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                var response = context.Response;
                var query = context.Request.QueryString;
                if (!File.Exists(path) || (query["fail"] == "get" && context.Request.HttpMethod == "GET"))
                {
                    response.StatusCode = 404;
                }
                else
                {
                    byte[] data = File.ReadAllBytes(path);
                    if (query["type"] != "none")
                        response.ContentType = query["type"] ?? types[Path.GetExtension(path)];
                    // Content-Length is set for HEAD as well, so a HEAD reply gives the size
                    // without a body.
                    response.ContentLength64 = data.Length;
                    if (context.Request.HttpMethod != "HEAD")
                        response.OutputStream.Write(data);
                }

                // Closing sends the reply, including a 404 with an empty body.
                response.Close();
            }
        }

        /// <summary>
        /// Writes a text file into the served folder and returns its URL, for files such as
        /// playlists that a test makes on the spot.
        /// </summary>
        public static string Write(string file, string text)
        {
            File.WriteAllText(Path.Combine(Folder, file), text);
            return Url(file);
        }

        public static Scene NewScene(string url = "", string alt = "", string title = "", bool avPro = true,
            string playlistFile = null, string playlistUrl = null)
        {
            // The 2 s imageDuration is what the image test counts down from, and yt-dlp is the
            // script under stubs in the repository root.
            return new Scene(new Scene.Options
            {
                url = url, altUrl = alt, title = title, avPro = avPro, playlistFile = playlistFile,
                playlistUrl = playlistUrl, imageDuration = 2f, ytdlp = Path.Combine(RepoRoot(), "stubs", "yt-dlp")
            }) { realTimeFactor = 0.5f };
        }

        /// <summary>
        /// A scene past its start with an empty default link, which ends in the error state, and
        /// the link field shown.
        /// </summary>
        public static Scene IdleScene(bool avPro = true)
        {
            var scene = NewScene(avPro: avPro);
            Xunit.Assert.True(scene.Until(() => scene.player.logText.text == "Error!"));
            scene.Act("click url");
            return scene;
        }

        private static string RepoRoot()
        {
            // Walks up from the test binaries to the folder holding UniVideo.slnx; past the drive
            // root, GetDirectoryName gives null and Path.Combine throws.
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "UniVideo.slnx")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }

        /// <summary>
        /// Runs frames until the condition holds; false after the given seconds of frames. The
        /// default is generous, as loads run in real time and a busy machine is slow.
        /// </summary>
        public static bool Until(this Scene scene, Func<bool> condition, float seconds = 30f)
        {
            // The condition is checked before each frame and once more after the last. With 1/30 s
            // frames, the 30 s default allows about 900 frames.
            for (float t = 0f; t < seconds; t += scene.frameSeconds)
            {
                if (condition()) return true;
                scene.Frames(scene.frameSeconds);
            }

            return condition();
        }

        public static string Shown(this Scene scene)
        {
            // Null until the global render texture is created, and null while it holds no shown
            // texture.
            return scene.globalTexture.IsCreated() ? scene.globalTexture.shownTexture?.name : null;
        }

        public static bool Shows(this Scene scene, string name, float seconds = 30f)
        {
            return scene.Until(() => scene.Shown() == name, seconds);
        }

        public static void Act(this Scene scene, params string[] actions)
        {
            foreach (var action in actions)
            {
                // Any non-null result from Do fails the test. A frame then runs so the player
                // reacts before the next action.
                Xunit.Assert.Null(scene.Do(action));
                scene.Frames(scene.frameSeconds);
            }
        }

        public static double MediaTime(this Scene scene)
        {
            // Time comes from AVPro when that player exists and is enabled, and otherwise from
            // Unity's VideoPlayer.
            return scene.player.avProVideoPlayer != null && scene.player.avProVideoPlayer.enabled
                ? scene.player.avProVideoPlayer.Control.GetCurrentTime()
                : scene.player.unityVideoPlayer.time;
        }

        /// <summary>
        /// The position a reload or backend switch saved: UniVideo's own, refreshed every 11th frame.
        /// </summary>
        public static double SavedTime(this Scene scene)
        {
            // reloadTime is private, so it is read by reflection; if the field is renamed,
            // GetField gives null and this throws.
            return (double)typeof(Pribevia.UniVideo.UniVideo).GetField("reloadTime", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.player);
        }

        public static Vector4 ScaleOffset(this Scene scene) => scene.globalTexture.shownScaleOffset;
    }
}
