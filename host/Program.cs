// The start: does the engine's part only. Loads a scene (built in code by host/Scenes), runs the player loop at a fixed
// step, feeds keyboard and mouse from standard input, prints the screen on request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace ForgeTax.Host
{
    public static class Program
    {
        /// <summary>
        /// Every frame advances the player loop by exactly this fixed thirtieth of a second, and
        /// Wait turns seconds into frame counts with it, so game time in a script does not depend
        /// on how fast the host runs.
        /// </summary>
        public const float Step = 1f / 30;

        /// <summary>
        /// The first argument picks the scene and defaults to "forge". An unknown name prints the
        /// known names and exits with code 2. Otherwise the host reads one command per line from
        /// standard input. Parse, argument and index errors in a command are reported and reading
        /// goes on; any other exception ends the run.
        /// </summary>
        public static int Main(string[] args)
        {
            var scene = args.Length > 0 ? args[0] : "forge";
            if (!Scenes.Names.Contains(scene)) { Console.Error.WriteLine($"unknown scene '{scene}'; scenes: {string.Join(", ", Scenes.Names)}"); return 2; }
            Start(scene);
            string line;
            // The quitting flag is checked before each read, so after a "quit" command no further
            // line is consumed; the end of input also stops the loop.
            while (!Application.isQuitting && (line = Console.In.ReadLine()) != null)
                try { Run(line, Console.Out); }
                catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException) { Console.Error.WriteLine($"bad command '{line.Trim()}': {e.Message}"); }
            // Reached on end of input as well as after "quit", so the engine's quit runs in both
            // cases before exit code 0.
            Application.Quit();
            return 0;
        }

        /// <summary>Boots the engine's start-up and loads the first scene.</summary>
        public static void Start(string scene)
        {
            // The initializer phases below search this assembly, found through one of the game's
            // own types.
            var game = typeof(GPT6ForgeRoom).Assembly;
            // From here on, loading a scene by name builds it in code through Scenes.Build.
            SceneManager.Loader = Scenes.Build;
            // the project's art is absent: sounds are silent blanks and shaders bare names
            Resources.Placeholder = (path, type) => type == typeof(AudioClip) ? AudioClip.Create(path, 4410, 1, 44100, false)
                : type == typeof(Shader) ? Shader.Find(path) : null;
            // The start-up phases run in their fixed order: four before the scene is loaded, one
            // after it. The closing single frame lets the scene run once before the first command
            // is read.
            PlayerLoop.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, game);
            PlayerLoop.RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded, game);
            PlayerLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen, game);
            PlayerLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, game);
            SceneManager.LoadScene(scene);
            PlayerLoop.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, game);
            Frames(1);
        }

        /// <summary>
        /// Stops early if a frame requests quitting, so "frames 1000" after a quit does no further
        /// work.
        /// </summary>
        public static void Frames(int n) { for (int i = 0; i < n && !Application.isQuitting; i++) PlayerLoop.Step(Step); }
        /// <summary>
        /// Rounds to whole steps with a floor of one frame: "wait 0.5" gives 0.5 / (1/30) = 15
        /// frames, while "wait 0.01" gives 0.3, which rounds to 0 and is raised to 1.
        /// </summary>
        public static void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / Step)));

        /// <summary>One input command (see README).</summary>
        public static void Run(string line, TextWriter output)
        {
            // Splits into the command word and the rest of the line at the first run of spaces;
            // the rest stays whole for "type".
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with '#' do nothing, which lets
            // command scripts carry comments.
            if (parts.Length == 0 || parts[0].StartsWith("#")) return;
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            // Reads the i-th space-separated number of the argument in invariant culture; a
            // missing number throws IndexOutOfRangeException and a malformed one FormatException,
            // and Main reports both.
            float F(int i) => float.Parse(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)[i], CultureInfo.InvariantCulture);
            switch (parts[0].ToLowerInvariant())
            {
                // Down for one frame, then up for one frame: the game sees the key held for
                // exactly one frame and the command takes two frames.
                case "press": InputFeed.Key(KeyOf(arg), true); Frames(1); InputFeed.Key(KeyOf(arg), false); Frames(1); break;
                case "hold": InputFeed.Key(KeyOf(arg), true); Frames(1); break;
                case "release": InputFeed.Key(KeyOf(arg), false); Frames(1); break;
                case "click": InputFeed.Button(ButtonOf(arg), true); Frames(1); InputFeed.Button(ButtonOf(arg), false); Frames(1); break;
                case "mousedown": InputFeed.Button(ButtonOf(arg), true); Frames(1); break;
                case "mouseup": InputFeed.Button(ButtonOf(arg), false); Frames(1); break;
                // The two numbers go to MoveMouse as given, without the vertical flip that
                // "pointer" applies.
                case "move": InputFeed.MoveMouse(new Vector2(F(0), F(1))); Frames(1); break;
                // Command coordinates count y from the top of the screen; the engine counts from
                // the bottom. With a screen height of 600, "pointer 100 50" becomes (100, 550).
                case "pointer": InputFeed.Pointer(new Vector2(F(0), UnityEngine.Screen.height - F(1))); Frames(1); break;
                // Places the pointer, then presses and releases the left button, one frame per
                // step: three frames in all.
                case "tap": InputFeed.Pointer(new Vector2(F(0), UnityEngine.Screen.height - F(1))); Frames(1); InputFeed.Button(0, true); Frames(1); InputFeed.Button(0, false); Frames(1); break;
                case "type": InputFeed.Type(arg); Frames(1); break;
                case "wait": Wait(F(0)); break;
                case "frames": Frames(int.Parse(arg)); break;
                case "screen": output.Write(Screen()); output.Flush(); break;
                case "quit": Application.Quit(); break;
                // Thrown as an ArgumentException, so Main reports it with the list of commands and
                // keeps reading.
                default: throw new ArgumentException("unknown command; commands: press hold release click mousedown mouseup move pointer tap type wait frames screen quit");
            }
        }

        /// <summary>
        /// An empty argument means the left button, so a bare "click" clicks left; the result is
        /// the button index 0, 1 or 2.
        /// </summary>
        static int ButtonOf(string s) => s.ToLowerInvariant() switch { "" or "left" => 0, "right" => 1, "middle" => 2, _ => throw new ArgumentException("button is left, right or middle") };

        public static Key KeyOf(string s)
        {
            // Number-row keys are named "Digit0" to "Digit9", so a single digit such as "7"
            // becomes Digit7.
            if (s.Length == 1 && char.IsDigit(s[0])) return Enum.Parse<Key>("Digit" + s);
            var alias = s.ToLowerInvariant() switch { "esc" => "Escape", "-" => "Minus", "=" => "Equals", "`" => "Backquote", _ => s };
            // A few symbols and "esc" are mapped to key names; anything else, such as "space" or
            // "w", is parsed case-insensitively. An unknown name makes Enum.Parse throw an
            // ArgumentException.
            return Enum.Parse<Key>(alias, true);
        }

        /// <summary>The last frame's IMGUI labels (top-left screen rects) and the visible 3D texts.</summary>
        public static string Screen()
        {
            // Invariant culture keeps the decimal point in the time stamp fixed whatever the
            // machine's locale.
            var w = new StringWriter(CultureInfo.InvariantCulture);
            w.WriteLine($"--- frame {Time.frameCount}, t={Time.time:0.00}s ---");
            // Blank labels are skipped; each rectangle is printed rounded to whole pixels.
            foreach (var (r, text) in GUIHost.Labels)
                if (!string.IsNullOrWhiteSpace(text)) w.WriteLine($"[{r.x:0},{r.y:0} {r.width:0}x{r.height:0}] {Flat(text)}");
            // Sorting by instance id keeps the order of texts stable between prints. A text counts
            // as visible when it has no renderer or an enabled one, and its text is not blank.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.InstanceID))
            {
                var r = t.GetComponent<Renderer>();
                if ((r == null || r.enabled) && !string.IsNullOrWhiteSpace(t.text)) w.WriteLine($"<{Path(t.transform)}> {Flat(t.text)}");
            }
            return w.ToString();
        }
        /// <summary>
        /// Removes opening and closing tags of the listed rich-text kinds, with any "=value" part,
        /// and joins lines with " | ": "&lt;b&gt;+3&lt;/b&gt;\nOK" prints as "+3 | OK".
        /// </summary>
        static string Flat(string s) => System.Text.RegularExpressions.Regex.Replace(s, "</?(b|i|size|color|material|quad)(=[^<>]*)?>", "").Replace("\n", " | ");
        /// <summary>
        /// Builds the root-first path by recursing up to the top parent, for example
        /// "Room/Meter/Required value".
        /// </summary>
        static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
    }
}
