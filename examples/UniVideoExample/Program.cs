/*
 * Console front end for the UniVideo example scene. Main turns the flags into Scene.Options,
 * builds the Scene, then reads one action per line from standard input. Each action goes to
 * Scene.Do, and any problem it reports is printed. One frame is then run so the action takes
 * effect, and the screen is printed again.
 */
using System;

namespace UniVideoExample
{
    public static class Program
    {
        private const string Usage =
            "usage: UniVideoExample [--url URL] [--alt URL] [--title TEXT] [--image-duration S] [--ytdlp PATH]\n" +
            "                       [--playlist-file FILE | --playlist-url URL] [--no-avpro]";

        public static int Main(string[] args)
        {
            var options = new Scene.Options();
            for (int i = 0; i < args.Length; i++)
            {
                // A flag that takes a value reads the next argument and then skips it with i++;
                // --no-avpro takes no value.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--url": options.url = value; i++; break;
                    case "--alt": options.altUrl = value; i++; break;
                    case "--title": options.title = value; i++; break;
                    case "--image-duration": options.imageDuration = float.Parse(value); i++; break;
                    case "--ytdlp": options.ytdlp = value; i++; break;
                    case "--playlist-file": options.playlistFile = value; i++; break;
                    case "--playlist-url": options.playlistUrl = value; i++; break;
                    case "--no-avpro": options.avPro = false; break;
                    default:
                        Console.Error.WriteLine(Usage);
                        // Any other argument prints the usage and exits with code 2.
                        return 2;
                }
            }

            var scene = new Scene(options);
            Console.WriteLine("Actions: click NAME | click queue|remove|persist N | type url|alt-url|title TEXT | submit |");
            Console.WriteLine("         slide seek|volume|speed VALUE | pick backend|3d OPTION | wait SECONDS | quit");
            Console.Write(scene.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line);
                string problem = scene.Do(line);
                if (problem != null)
                    Console.WriteLine(problem);
                // quit has already reached Do, which calls EngineLoop.Quit, so the program ends
                // with code 0 without running another frame.
                if (line.Trim() == "quit")
                    return 0;
                scene.Frames(scene.frameSeconds);
                Console.Write(scene.Screen());
            }

            // Reaching the end of input also sends quit, so the engine loop is closed either way.
            scene.Do("quit");
            return 0;
        }
    }
}
