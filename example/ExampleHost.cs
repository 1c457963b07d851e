/*
 * Runs the mod outside the game. HostOptions turns command-line pairs into folders, a mod path and
 * player settings. ExampleHost points the loader's and the engine's paths at those folders, loads
 * the mod assembly by reflection and calls its lifecycle hooks. Start must come first: it makes
 * the folders, sets the mod's storage root, creates the mod and loads a level, and loading a level
 * runs one frame. After that, Frame advances the clock and calls the hooks in engine order, and
 * Execute turns each typed line into one command. Quit calls the mod's quit hook once and saves
 * preferences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace BonelabCinematicCamera.Example
{
    /// <summary>Where the host keeps its files. Unset folders go under <see cref="DataDirectory"/>.</summary>
    public sealed class HostOptions
    {
        /// <summary>
        /// The default is relative to the process's current directory, so the same run started from
        /// another folder writes somewhere else.
        /// </summary>
        public string DataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "run");
        /// <summary>
        /// Null in these three means ExampleHost derives the folder under DataDirectory: UserData,
        /// persistent and sdcard.
        /// </summary>
        public string UserDataDirectory { get; set; }
        public string PersistentDirectory { get; set; }
        public string SdcardDirectory { get; set; }
        /// <summary>
        /// By default the mod is looked for beside the host's own binaries, not in the current
        /// directory.
        /// </summary>
        public string ModPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "CinematicCamera.dll");
        public string Level { get; set; } = "Example Level";
        public string PlayerName { get; set; } = "Player";
        /// <summary>The headset's android.os.Build MODEL and DEVICE; null leaves the stand-in's Quest 3.</summary>
        public string Model { get; set; }
        public string Device { get; set; }
        /// <summary>Frames come at 60 a second of real time, as in the game (the recorder's clock and threads run on it); off, as fast as they run.</summary>
        public bool RealTime { get; set; }

        public const string Usage = "options: --data <dir> (default ./run)  --user-data <dir> (<data>/UserData)  "
            + "--persistent <dir> (<data>/persistent)  --sdcard <dir> (<data>/sdcard)  --mod <dll>  --level <name>  --name <player>  --model <headset model>  --device <codename>  --speed <realtime|fast> (realtime)";

        /// <summary>Reads "--option value" pairs; throws ArgumentException on anything else.</summary>
        public static HostOptions Parse(string[] args)
        {
            // Parsing starts with real-time pacing on, unlike a plain new HostOptions, whose
            // RealTime is false.
            var options = new HostOptions { RealTime = true };
            // Every option takes exactly one value, so the loop steps two words at a time. If the
            // same option appears twice, the later value wins.
            for (int i = 0; i < args.Length; i += 2)
            {
                // A trailing option without a value throws. For example, ["--level", "A",
                // "--name"] reaches i = 2, and 3 >= 3, so it throws "missing value for --name".
                if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + args[i]);
                string value = args[i + 1];
                switch (args[i])
                {
                    // Paths are made absolute against the current directory at parse time, so a
                    // later change of directory does not move them.
                    case "--data": options.DataDirectory = Path.GetFullPath(value); break;
                    case "--user-data": options.UserDataDirectory = Path.GetFullPath(value); break;
                    case "--persistent": options.PersistentDirectory = Path.GetFullPath(value); break;
                    case "--sdcard": options.SdcardDirectory = Path.GetFullPath(value); break;
                    case "--mod": options.ModPath = Path.GetFullPath(value); break;
                    case "--level": options.Level = value; break;
                    case "--name": options.PlayerName = value; break;
                    case "--model": options.Model = value; break;
                    case "--device": options.Device = value; break;
                    // Only the exact word "fast" turns pacing off; "--speed slow" or "--speed
                    // Fast" still runs in real time.
                    case "--speed": options.RealTime = value != "fast"; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return options;
        }
    }

    /// <summary>
    /// Plays the loader's and the game's part for the mod: sets the folders, loads the mod from its
    /// file, starts it, loads a level (a floor and the player rig), runs frames and answers typed commands.
    /// </summary>
    public sealed class ExampleHost
    {
        /// <summary>
        /// Every frame moves the game clock by this fixed step, whether or not pacing is on.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;

        private readonly HostOptions _options;
        /// <summary>
        /// The stopwatch starts when the host is constructed, so Start's setup time counts against
        /// pacing. If setup takes 2 s, rest stays negative until frame 121, so the first 120 frames
        /// run without sleeping.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _frameClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Counts only paced frames; in fast mode Frame returns before incrementing it.
        /// </summary>
        private long _pacedFrames;

        public ExampleHost(HostOptions options) => _options = options;

        public MelonMod Mod { get; private set; }
        public Assembly ModAssembly { get; private set; }
        public RigManager Rig { get; private set; }
        public GameObject Floor { get; private set; }
        public string LevelName { get; private set; }
        public bool HasQuit { get; private set; }

        public string DataDirectory => _options.DataDirectory;
        public string UserDataDirectory => _options.UserDataDirectory ?? Path.Combine(DataDirectory, "UserData");
        public string SdcardDirectory => _options.SdcardDirectory ?? Path.Combine(DataDirectory, "sdcard");
        /// <summary>
        /// Built from SdcardDirectory, so it moves with --sdcard or --data.
        /// </summary>
        public string OutputDirectory => Path.Combine(SdcardDirectory, "Movies", "BonelabCinematicCamera");
        /// <summary>
        /// The loader's own log path wins when it is set; otherwise the log is taken to be in
        /// UserData.
        /// </summary>
        public string LogPath => MelonLogger.LogFilePath ?? Path.Combine(UserDataDirectory, "MelonLoader.log");

        /// <summary>Sets the folders, loads and initialises the mod, then loads the first level.</summary>
        public string Start()
        {
            // The persistent folder is derived only here and is not kept on the host.
            string persistent = _options.PersistentDirectory ?? Path.Combine(DataDirectory, "persistent");
            // CreateDirectory also makes missing parents and does nothing for folders that already
            // exist.
            foreach (string dir in new[] { UserDataDirectory, persistent, SdcardDirectory })
                Directory.CreateDirectory(dir);
            // These globals are set before the mod instance is created and initialised, so
            // OnInitializeMelon already sees the host's folders and player name.
            MelonEnvironment.UserDataDirectory = UserDataDirectory;
            Application.persistentDataPath = persistent;
            Application.temporaryCachePath = Path.Combine(persistent, "cache");
            Player.Username = _options.PlayerName;
            if (_options.Model != null) JavaWorld.SetBuildField("MODEL", _options.Model);
            if (_options.Device != null) JavaWorld.SetBuildField("DEVICE", _options.Device);
            // The log is deleted before the mod is loaded, so every line in it comes from this
            // start.
            if (File.Exists(LogPath)) File.Delete(LogPath); // a fresh log each start, as the loader's latest log

            // LoadFrom loads the assembly from its path. A missing or bad file throws here, before
            // any mod code runs.
            ModAssembly = Assembly.LoadFrom(_options.ModPath);
            // The headset's shared storage is /sdcard; here it is a folder of the host's.
            ModAssembly.GetType("BonelabCinematicCamera.Quest.AndroidStorage", true)
                .GetField("ExternalStorageRoot", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, SdcardDirectory);

            // The type named in MelonInfo is the one instantiated below. It needs a public
            // parameterless constructor and must derive from MelonMod, or the cast throws.
            var info = ModAssembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(_options.ModPath + " has no MelonInfo attribute");
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.OnInitializeMelon();
            // LoadLevel runs one frame, so the mod has had its update hooks called once before
            // Start returns its summary.
            LoadLevel(_options.Level);
            return "started " + info.Name + " " + info.Version + " (" + info.SystemType.FullName + "); data " + DataDirectory
                + "; output " + OutputDirectory;
        }

        /// <summary>Replaces the level: the loading hook, a new floor and rig, then the loaded hook.</summary>
        public void LoadLevel(string name)
        {
            // The loading hook fires while the old floor and rig still exist, so the mod can still
            // reach the previous player during it.
            Hooking.RaiseLevelLoading(new LevelInfo(name));
            // Both are null on the first load, so only a reload destroys anything.
            if (Floor != null) UnityEngine.Object.Destroy(Floor);
            if (Rig != null) UnityEngine.Object.Destroy(Rig.gameObject);

            Floor = new GameObject("Floor");
            Floor.transform.position = new Vector3(0f, -0.5f, 0f); // top face at y = 0
            // A 40 by 40 m collider one metre thick, centred on the origin, gives 20 m of floor in
            // every direction from where the rig appears.
            Floor.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            Rig = RigManager.Build(Vector3.zero, Quaternion.identity);
            // The camera sits on the rig's head, and the MainCamera tag lets Unity's Camera.main
            // find it.
            Rig.physicsRig.head.gameObject.AddComponent<UnityEngine.Camera>();
            Rig.physicsRig.head.gameObject.tag = "MainCamera";
            // Player.RigManager and LevelName are set before the loaded hook, so the mod reads the
            // new rig and name from inside that hook.
            Player.RigManager = Rig;
            LevelName = name;
            Hooking.RaiseLevelLoaded(new LevelInfo(name));
            Frame(); // the level's first frame: the mod has seen the player before any command
        }

        /// <summary>One frame in the engine's order.</summary>
        public void Frame()
        {
            // The clock moves first, so every hook in this frame sees the new time.
            Time.Advance(FrameSeconds);
            Mod.OnFixedUpdate();
            Mod.OnUpdate();
            // Until the first fusion command this delegate is null and the step is skipped. It
            // runs before CrateSpawner.Update, so spawns the session queues are handled in the
            // same frame.
            _fusionUpdate?.Invoke(); // LabFusion's frame, once loaded: received messages and spawns
            CrateSpawner.Update();
            Mod.OnLateUpdate();
            // Rendering comes after OnLateUpdate, so cameras draw the poses the mod set this
            // frame.
            UnityEngine.Camera.RenderEnabledCameras();
            // Edges are cleared only after every hook of the frame has run.
            Rig.controllerRig.leftController.ClearEdges();
            Rig.controllerRig.rightController.ClearEdges();
            if (!_options.RealTime) return;
            // Frame n is due at n/60 s of the host's clock, so the game clock keeps to real time.
            double rest = ++_pacedFrames * (double)FrameSeconds - _frameClock.Elapsed.TotalSeconds;
            // Frame 60 is due at 1.00 s. If the clock reads 0.98 s, the host sleeps 0.02 s. If it
            // is already late, the host does not sleep, and following frames run back to back
            // until the count catches up.
            if (rest > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(rest));
        }

        public void Quit()
        {
            // The guard means a repeated quit command, or quitting after an earlier quit, calls
            // the mod's quit hook and saves preferences only once.
            if (HasQuit) return;
            HasQuit = true;
            Mod.OnApplicationQuit();
            MelonPreferences.Save(); // as the loader does at quit
        }

        /// <summary>Runs one typed command and returns what it prints.</summary>
        public string Execute(string line)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
            // gaps between runs of spaces.
            string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            // rest keeps everything after the command word with its inner spaces intact. Element
            // paths, level names and folders are read from it because they may contain spaces.
            string rest = line.Trim().Substring(w[0].Length).Trim();
            // Command words match without case, so "FRAMES" and "frames" do the same thing.
            switch (w[0].ToLowerInvariant())
            {
                case "frames":
                    // Without a count one frame runs. A non-numeric count throws to the caller,
                    // and zero or a negative count runs nothing but still reports the time.
                    int count = w.Length > 1 ? int.Parse(w[1], CultureInfo.InvariantCulture) : 1;
                    for (int i = 0; i < count; i++) Frame();
                    return "ran " + count + " frames; time " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s";
                case "menu":
                    var tree = new StringBuilder();
                    // The seen set prints a page reachable through several links only once, and it
                    // stops a loop of links from recursing forever.
                    PrintPage(Page.Root, 0, tree, new HashSet<Page>());
                    return tree.ToString().TrimEnd();
                case "press":
                {
                    var element = FindElement(rest, out string error);
                    if (element == null) return error;
                    element.Press();
                    return "pressed " + element.ElementName + Value(element);
                }
                case "set":
                {
                    // The value is the last word, so the path may contain spaces but the value may
                    // not. "set Camera/Field Of View 70" gives the path "Camera/Field Of View" and
                    // the value "70".
                    int cut = rest.LastIndexOf(' ');
                    if (cut < 0) return "usage: set <page>/<element> <value>";
                    var element = FindElement(rest.Substring(0, cut), out string error);
                    if (element == null) return error;
                    // A refused value still prints the element's current value, so the caller sees
                    // what stayed.
                    return element.TrySetValue(rest.Substring(cut + 1))
                        ? "set " + element.ElementName + Value(element) : "refused: " + element.ElementName + Value(element);
                }
                case "button":
                {
                    // Side throws unless the second word is left or right.
                    var controller = Side(w, 1) == "left" ? Rig.controllerRig.leftController : Rig.controllerRig.rightController;
                    var button = w[2].ToLowerInvariant() switch
                    {
                        "a" => ControllerButton.A,
                        "b" => ControllerButton.B,
                        "trigger" => ControllerButton.Trigger,
                        "grip" => ControllerButton.Grip,
                        "stick" => ControllerButton.Thumbstick,
                        _ => throw new ArgumentException("button: a, b, trigger, grip or stick"),
                    };
                    // Any state word except "down" releases the button.
                    controller.SetButton(button, w[3].ToLowerInvariant() == "down");
                    return Side(w, 1) + " " + button + " " + w[3].ToLowerInvariant();
                }
                case "move":
                    // The player moves without turning: the current rotation is passed back
                    // unchanged.
                    Rig.Teleport(new Vector3(Number(w[1]), Number(w[2]), Number(w[3])), Rig.transform.rotation);
                    return "player at " + Rig.transform.position;
                case "turn":
                    // The yaw is multiplied on the left, so it turns the player about the world's
                    // up axis. Facing 90 degrees, "turn 45" ends facing 135.
                    Rig.Teleport(Rig.transform.position, Quaternion.Euler(0f, Number(w[1]), 0f) * Rig.transform.rotation);
                    return "player facing " + Rig.transform.rotation.eulerAngles.y.ToString("0.#", CultureInfo.InvariantCulture) + " deg";
                case "grab":
                {
                    var hand = Side(w, 1) == "left" ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand;
                    // The target name is the words after the side, joined by single spaces, so
                    // "grab left Big Box" looks for "Big Box".
                    var target = FindGrabbable(string.Join(" ", w.Skip(2)), hand);
                    if (target == null) return "nothing to grab named '" + string.Join(" ", w.Skip(2)) + "'";
                    hand.AttachObject(target);
                    return Side(w, 1) + " hand holds " + target.name;
                }
                case "release":
                    (Side(w, 1) == "left" ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand).DetachObject();
                    return Side(w, 1) + " hand empty";
                case "level":
                    // With no name given, the current level is loaded again from scratch.
                    LoadLevel(rest.Length > 0 ? rest : LevelName);
                    return "level " + LevelName + " loaded";
                case "ls":
                    return List(rest);
                case "log":
                    if (!File.Exists(LogPath)) return "(no log)";
                    string[] lines = File.ReadAllLines(LogPath);
                    // Without a count, the last 20 lines are shown. Math.Max keeps the skip at
                    // zero when the log is shorter than the count, so the whole log comes back.
                    int tail = w.Length > 1 ? int.Parse(w[1], CultureInfo.InvariantCulture) : 20;
                    return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - tail)));
                case "dialog":
                    // Only "yes" answers yes; any other word, or none, answers no.
                    return BoneLib.BoneMenu.Menu.AnswerDialog(w.Length > 1 && w[1].ToLowerInvariant() == "yes") ? "dialog answered" : "no dialog pending";
                case "fusion":
                    return Fusion(w);
                case "quit":
                    Quit();
                    return "quit";
                default:
                    return "unknown command '" + w[0] + "'";
            }
        }

        /// <summary>
        /// This and _fusionSession stay null until the first fusion command. Frame relies on that
        /// to skip the session's update until then.
        /// </summary>
        private Action _fusionUpdate;
        private Type _fusionSession;

        /// <summary>
        /// Multiplayer: loads LabFusion.dll from beside the host on first use, as the loader would when
        /// that mod is installed (the mod binds to it on its next probe), then hosts, joins or leaves.
        /// </summary>
        public string Fusion(string[] words)
        {
            string usage = "usage: fusion host <port> [bind address] | fusion join <address>:<port> | fusion leave";
            if (words.Length < 2) return usage;
            // LabFusion.dll is loaded only on the first fusion command with a subcommand; later
            // commands reuse the type. The GetType call throws if the type is missing.
            if (_fusionSession == null)
            {
                _fusionSession = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LabFusion.dll"))
                    .GetType("LabFusion.Network.FusionSession", true);
                // Update must be a public static method with no parameters and no result, or
                // CreateDelegate throws.
                _fusionUpdate = (Action)Delegate.CreateDelegate(typeof(Action), _fusionSession.GetMethod("Update"));
            }
            switch (words[1].ToLowerInvariant())
            {
                // The bind address defaults to loopback, so only processes on this machine can
                // join unless an address is given. Host returns the bound port, so "fusion host 0"
                // reports the port that was actually picked.
                case "host" when words.Length > 2:
                    object port = _fusionSession.GetMethod("Host").Invoke(null,
                        new object[] { int.Parse(words[2], CultureInfo.InvariantCulture), _options.PlayerName, words.Length > 3 ? words[3] : "127.0.0.1" });
                    return "hosting on port " + port + " as " + _options.PlayerName;
                // LastIndexOf splits at the last colon, and the guard rejects a colon in first
                // place. "fusion join host:7777" gives the address "host" and the port 7777.
                case "join" when words.Length > 2 && words[2].LastIndexOf(':') > 0:
                    int cut = words[2].LastIndexOf(':');
                    // Errors from the invoked methods reach the caller wrapped in
                    // TargetInvocationException.
                    _fusionSession.GetMethod("Join").Invoke(null,
                        new object[] { words[2].Substring(0, cut), int.Parse(words[2].Substring(cut + 1), CultureInfo.InvariantCulture), _options.PlayerName });
                    return "joining " + words[2] + " as " + _options.PlayerName;
                case "leave":
                    _fusionSession.GetMethod("Leave").Invoke(null, null);
                    return "left the session";
                default:
                    return usage;
            }
        }

        private static string Side(string[] w, int index)
        {
            // A missing word counts as empty and so throws the same message as a wrong one.
            string side = w.Length > index ? w[index].ToLowerInvariant() : "";
            if (side != "left" && side != "right") throw new ArgumentException("hand: left or right");
            return side;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same whatever the machine's locale is.
        /// </summary>
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Gives nothing for page links and for elements whose value text is empty, so only real
        /// values print as " = value".
        /// </summary>
        private static string Value(Element element) =>
            element.ValueText.Length > 0 && !(element is PageLinkElement) ? " = " + element.ValueText : "";

        /// <summary>
        /// Each depth adds two spaces of indent. A link ends in "/" and its page is printed beneath
        /// it, a function ends in " ()", and other elements end with their value.
        /// </summary>
        private static void PrintPage(Page page, int depth, StringBuilder text, HashSet<Page> seen)
        {
            foreach (var element in page.Elements)
            {
                text.Append(' ', depth * 2).Append(element.ElementName);
                if (element is PageLinkElement link)
                {
                    text.AppendLine("/");
                    if (seen.Add(link.LinkedPage)) PrintPage(link.LinkedPage, depth + 1, text, seen);
                }
                else text.AppendLine(element is FunctionElement ? " ()" : Value(element));
            }
        }

        /// <summary>
        /// "page/.../element", names matched without case (the element also by its start); names may
        /// hold '/' themselves. The path starts at the root or at any page of the tree; a bare name is looked up on every page.
        /// </summary>
        private static Element FindElement(string path, out string error)
        {
            // Three tries in turn: a path from the root, then a path starting at any page's name,
            // then a bare element name on any page. The first match wins, so an element reachable
            // from the root is chosen before a same-named one elsewhere.
            path = path.Trim();
            error = "no element '" + path + "'";
            if (Resolve(Page.Root, path) is Element fromRoot) return fromRoot;
            foreach (Page page in Pages(Page.Root, new HashSet<Page>()))
                if (path.StartsWith(page.Name + "/", StringComparison.OrdinalIgnoreCase)
                    && Resolve(page, path.Substring(page.Name.Length + 1)) is Element found) return found;
            // Pages never yields the root itself. A bare name on the root is already found by the
            // root lookup above.
            foreach (Page page in Pages(Page.Root, new HashSet<Page>())) // a bare element name, on any page
                if (page.Elements.FirstOrDefault(e => string.Equals(e.ElementName, path, StringComparison.OrdinalIgnoreCase)) is Element named) return named;
            return null;
        }

        private static Element Resolve(Page page, string path)
        {
            path = path.Trim();
            // The whole remaining path is matched first, so an element whose name contains '/' is
            // found before the path is split at that '/'.
            var exact = page.Elements.FirstOrDefault(e => string.Equals(e.ElementName, path, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            // Each link whose name, followed by '/', starts the path is followed, and the search
            // goes on in that page with the rest of the path. A failed branch falls through to the
            // next link.
            foreach (var link in page.Elements.OfType<PageLinkElement>())
                if (path.StartsWith(link.ElementName + "/", StringComparison.OrdinalIgnoreCase)
                    && Resolve(link.LinkedPage, path.Substring(link.ElementName.Length + 1)) is Element found) return found;
            // As a last try, the first element whose name starts with the path is taken, so "Cam"
            // can select "Camera". An empty path returns null, because an empty prefix would match
            // the first element.
            return path.Length == 0 ? null
                : page.Elements.FirstOrDefault(e => e.ElementName.StartsWith(path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Walks links depth first and yields each page once, in the order its first link is met.
        /// The root page is not yielded.
        /// </summary>
        private static IEnumerable<Page> Pages(Page page, HashSet<Page> seen)
        {
            foreach (var link in page.Elements.OfType<PageLinkElement>())
            {
                if (!seen.Add(link.LinkedPage)) continue;
                yield return link.LinkedPage;
                foreach (Page below in Pages(link.LinkedPage, seen)) yield return below;
            }
        }

        /// <summary>The object carrying the grip: of the named object, or of the grip nearest the hand.</summary>
        private GameObject FindGrabbable(string name, Hand hand)
        {
            if (name.Equals("nearest", StringComparison.OrdinalIgnoreCase))
            {
                // Only grips that are not world grips and that are outside the player's own rig
                // count. The one at the least straight-line distance from the hand wins, and null
                // comes back when there are none.
                return UnityEngine.Object.FindObjectsOfType<Grip>()
                    .Where(g => !(g is WorldGrip) && !g.transform.IsChildOf(Rig.transform))
                    .OrderBy(g => (g.transform.position - hand.transform.position).magnitude)
                    .Select(g => g.gameObject).FirstOrDefault();
            }
            // Names match without case. When several objects share a name, whichever the search
            // returns first is used.
            var found = UnityEngine.Object.FindObjectsOfType<GameObject>()
                .FirstOrDefault(o => string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase));
            if (found == null) return null;
            // A grip below the object is preferred, then one above it. Without either, the object
            // itself is returned.
            var grip = found.GetComponentInChildren<Grip>() ?? found.GetComponentInParent<Grip>();
            return grip != null ? grip.gameObject : found;
        }

        /// <summary>Files under the folder (relative to the data folder, or absolute), with sizes.</summary>
        private string List(string folder)
        {
            // Path.Combine returns an absolute folder unchanged, so absolute paths bypass the data
            // folder. An empty argument lists the data folder itself.
            string dir = Path.Combine(DataDirectory, folder);
            if (!Directory.Exists(dir)) return "no folder " + dir;
            var text = new StringBuilder();
            // All subfolders are included, and paths are sorted ordinally, so the listing order is
            // the same on every machine and culture.
            foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                text.AppendLine(Path.GetRelativePath(dir, file) + "  " + new FileInfo(file).Length + " bytes");
            return text.Length == 0 ? "(empty) " + dir : text.ToString().TrimEnd();
        }
    }
}
