// The example's host: loads the plug-in as the BepInEx loader does, starts the stand-in game with a local player, runs frames and takes the player's input as typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Example
{
    /// <summary>
    /// Holds the loaded plug-in, the object it lives on and the root folder. Start must run before
    /// Run, Show or Settings, because those read Plugin and the local player it sets up. Frame and
    /// Wait are static, so Program's networked loop can drive frames without a command.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Game time per frame, in seconds. Every frame advances the engine by this much. Wait
        /// turns seconds into frames with it, so 1 s of game time is 50 frames.
        /// </summary>
        public const float FrameTime = 0.02f;
        public string Root { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        public GameObject Manager { get; private set; }
        /// <summary>
        /// Set by the first call to Stop, so a second call returns at once and the game is not shut
        /// down twice.
        /// </summary>
        private bool m_stopped;

        /// <summary>
        /// Used for every number parsed or printed, so "1.5" reads and writes with a dot whatever
        /// the machine's locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Loads the plug-in from the Birdheim assembly with its config under root/BepInEx/config, then starts the world.
        public void Start(string root)
        {
            // The full path keeps Root stable if the working directory changes later. SetRoot runs
            // before ConfigPath and PluginPath are read, so both folders are created under
            // root/BepInEx.
            Root = Path.GetFullPath(root);
            Paths.GameRootPath = Root;
            Application.persistentDataPath = Root;
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            // Only the first [BepInPlugin] type in the assembly is taken. It is added to the
            // manager before any plug-in found in the plug-ins folder.
            Assembly assembly = Assembly.Load("Birdheim");
            Type type = PluginTypes(assembly).FirstOrDefault();
            if (type == null) throw new InvalidOperationException("no [BepInPlugin] class in " + assembly.GetName().Name);
            // DontDestroyOnLoad keeps the manager, and every plug-in component on it, alive across
            // scene loads.
            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            Plugin = (BaseUnityPlugin)Manager.AddComponent(type);
            // Other plug-ins in BepInEx/plugins load beside it, as BepInEx loads them.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                foreach (Type other in PluginTypes(Assembly.LoadFrom(dll)))
                    Manager.AddComponent(other);

            // Removing the handler before adding it keeps a repeated Start from registering Heard
            // twice, which would record each sound twice.
            AudioSource.Started -= Heard;
            AudioSource.Started += Heard;
            // A fixed seed: the same commands play out the same way every run.
            UnityEngine.Random.InitState(1);
            WorldStart.Start();
            // Waits at most 100 frames (2 s of game time) for the local player to appear. If it
            // never does, Start still returns, and commands that need a player, such as look, then
            // fail with "no player".
            for (int i = 0; i < 100 && Player.m_localPlayer == null; i++) Frame();
            Frame();
        }

        /// <summary>
        /// Concrete types that derive from BaseUnityPlugin and also carry [BepInPlugin]. A type
        /// missing either one is not loaded.
        /// </summary>
        static IEnumerable<Type> PluginTypes(Assembly assembly) => assembly.GetTypes().Where(t => !t.IsAbstract
            && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);

        // The end of input: the game shuts down as on quitting (the profile is saved).
        public void Stop()
        {
            if (m_stopped) return;
            m_stopped = true;
            // The game shuts down before the network object is destroyed. In a networked game one
            // more frame then runs, so the destruction is handled by the loop before Stop returns.
            if (Game.instance != null) Game.instance.Shutdown();
            // Leaving a shared world: the session goes as the game's scene unloads.
            if (ZNet.instance != null && ZNet.instance.IsNetworked())
            {
                UnityEngine.Object.Destroy(ZNet.instance);
                Frame();
            }
            // Flushed so buffered output reaches standard output before the process ends.
            System.Console.Out.Flush();
        }

        /// <summary>
        /// Starts when Host is first used. It measures the real time since the last networked
        /// frame.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        // Frames run as fast as they can; with others over the network, in real time.
        public static void Frame()
        {
            if (ZNet.instance != null && ZNet.instance.IsNetworked())
            {
                // Pads each networked frame to 0.02 s of real time. If the last frame took 0.005
                // s, this sleeps 0.015 s; if it took 0.03 s, it does not sleep. The clock restarts
                // after the sleep, so the next measurement begins now.
                double wait = FrameTime - s_clock.Elapsed.TotalSeconds;
                if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
                s_clock.Restart();
            }
            EngineLoop.RunFrame(FrameTime);
        }

        public static void Wait(float seconds)
        {
            // Rounds to the nearest whole frame count, with at least one frame. 0.5 s gives 25
            // frames, while 0.001 s, 0 or a negative time still gives 1.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        // One command line; false for a line it could not run (the reason goes to the error output).
        public bool Run(string line)
        {
            // A null line reports failure. A blank line or a line starting with '#' counts as done
            // and runs no frame.
            if (line == null) return false;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            try
            {
                if (line.StartsWith("/"))
                {
                    // The text after the slash goes to the game's console, followed by one frame.
                    // The line counts as done whatever TryRunCommand returns.
                    Console.instance.TryRunCommand(line.Substring(1));
                    Frame();
                    return true;
                }
                // The line is non-empty after trimming, so parts[0] always exists. rest keeps the
                // inner spacing of everything after the command word, so names with spaces reach
                // look and click whole.
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string rest = line.Substring(parts[0].Length).Trim();
                // Command words match case-insensitively. Only FormatException, thrown by Need and
                // Number, is caught below; any other exception leaves Run.
                switch (parts[0].ToLowerInvariant())
                {
                    case "wait":
                        Wait(Number(parts, 1));
                        return true;
                    case "press":
                        return Press(Need(parts, 1));
                    case "hold":
                        return Hold(Need(parts, 1), Number(parts, 2));
                    case "down":
                        return SetKey(Need(parts, 1), true);
                    case "up":
                        return SetKey(Need(parts, 1), false);
                    case "mouse":
                        // mouse takes dx and an optional dy, which defaults to 0.
                        Mouse(Number(parts, 1), parts.Length > 2 ? Number(parts, 2) : 0f);
                        return true;
                    case "look":
                        return Look(rest, parts);
                    case "click":
                        return Click(rest, false);
                    case "rightclick":
                        return Click(rest, true);
                    case "drag":
                        if (parts.Length < 4) return Fail("usage: drag <UI element> <dx> <dy>");
                        // The last two words are dx and dy, and the words between are the element
                        // name. So "drag a b 10 -5" drags "a b" by 10, -5.
                        return Drag(string.Join(" ", parts.Skip(1).Take(parts.Length - 3)), Number(parts, parts.Length - 2), Number(parts, parts.Length - 1));
                    case "type":
                        return TypeText(rest);
                    case "settings":
                        System.Console.Out.Write(Settings(rest));
                        System.Console.Out.Flush();
                        return true;
                    case "show":
                        System.Console.Out.Write(Show());
                        System.Console.Out.Flush();
                        return true;
                    default:
                        return Fail("unknown command: " + parts[0]);
                }
            }
            catch (FormatException e)
            {
                return Fail(e.Message + ": " + line);
            }
        }

        /// <summary>
        /// Writes the reason to the error output and returns false, so a caller can end with return
        /// Fail(...).
        /// </summary>
        static bool Fail(string why)
        {
            System.Console.Error.WriteLine("[host] " + why);
            return false;
        }

        static string Need(string[] parts, int i)
        {
            // Index 0 is the command word, so "missing argument 1" means the first word after it.
            if (parts.Length <= i) throw new FormatException("missing argument " + i);
            return parts[i];
        }

        static float Number(string[] parts, int i)
        {
            // Accepts forms such as "1.5", "-2" and "1e3". "1,5" fails and becomes a
            // FormatException, which Run reports together with the line.
            if (!float.TryParse(Need(parts, i), NumberStyles.Float, Inv, out float value)) throw new FormatException("not a number '" + parts[i] + "'");
            return value;
        }

        // --- keys: a game button name (Use, Forward, ...) or an engine key (B, E, Tab, Mouse2, 1, Shift, ...)
        public static bool TryKey(string name, out KeyCode key)
        {
            // Lookup order: the game's button names first (case-insensitive, first match), then
            // the short aliases, then single digits, then any KeyCode name. A button name
            // therefore hides a KeyCode of the same name.
            foreach (KeyValuePair<string, KeyCode> button in ZInput.instance.m_buttons)
                if (string.Equals(button.Key, name, StringComparison.OrdinalIgnoreCase)) { key = button.Value; return true; }
            switch (name.ToLowerInvariant())
            {
                case "shift": key = KeyCode.LeftShift; return true;
                case "ctrl": case "control": key = KeyCode.LeftControl; return true;
                case "alt": key = KeyCode.LeftAlt; return true;
                case "enter": key = KeyCode.Return; return true;
                case "esc": key = KeyCode.Escape; return true;
                case "lmb": key = KeyCode.Mouse0; return true;
                case "rmb": key = KeyCode.Mouse1; return true;
                case "mmb": key = KeyCode.Mouse2; return true;
            }
            // A lone digit maps to the top-row key, so "3" gives Alpha3. The IsDefined check below
            // rejects other numeric strings such as "9999", which Enum.TryParse would accept as a
            // number.
            if (name.Length == 1 && char.IsDigit(name[0])) { key = KeyCode.Alpha0 + (name[0] - '0'); return true; }
            return Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(KeyCode), key);
        }

        static bool Press(string name)
        {
            if (!TryKey(name, out KeyCode key)) return Fail("unknown key " + name);
            // The key is down for one frame and up for the next, so the game sees the press and
            // the release on separate frames.
            Input.SetKey(key, true);
            Frame();
            Input.SetKey(key, false);
            Frame();
            return true;
        }

        static bool Hold(string name, float seconds)
        {
            if (!TryKey(name, out KeyCode key)) return Fail("unknown key " + name);
            // The key stays down for Wait(seconds) frames, so 1 s is 50 frames, and then one more
            // frame runs with it released.
            Input.SetKey(key, true);
            Wait(seconds);
            Input.SetKey(key, false);
            Frame();
            return true;
        }

        static bool SetKey(string name, bool down)
        {
            if (!TryKey(name, out KeyCode key)) return Fail("unknown key " + name);
            // The key keeps this state across later commands until an "up" or "down" for it
            // changes it.
            Input.SetKey(key, down);
            Frame();
            return true;
        }

        static void Mouse(float dx, float dy)
        {
            // The axes hold these values for exactly one frame and are then zeroed, so the
            // movement is not applied again on later frames.
            Input.SetAxis("Mouse X", dx);
            Input.SetAxis("Mouse Y", dy);
            Frame();
            Input.SetAxis("Mouse X", 0f);
            Input.SetAxis("Mouse Y", 0f);
        }

        // --- look: at a point or at the nearest object of that name
        bool Look(string rest, string[] parts)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return Fail("no player");
            Vector3 at;
            // Only exactly three numbers are read as a point. "look 1 2" falls through and looks
            // for an object named "1 2".
            if (parts.Length == 4 && float.TryParse(parts[1], NumberStyles.Float, Inv, out float x)
                && float.TryParse(parts[2], NumberStyles.Float, Inv, out float y) && float.TryParse(parts[3], NumberStyles.Float, Inv, out float z))
            {
                at = new Vector3(x, y, z);
            }
            else
            {
                GameObject target = FindObject(rest);
                if (target == null) return Fail("nothing named " + rest);
                at = Center(target);
            }
            // Without an eye transform, the aim starts 1.6 m above the player's position.
            Vector3 eye = player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;
            player.SetLookDir(at - eye);
            player.UpdateEyeRotation();
            // The crosshair is the middle of the camera's view: aim from where the camera will be.
            GameCamera view = GameCamera.instance;
            // The camera's position depends on the eye's rotation (its offset is rotated, then it
            // is pulled back by its distance). Each of the four passes re-aims from where the
            // camera sits under the previous rotation, so the aim converges on the target.
            // Free-fly cameras and players without an eye are skipped.
            if (view != null && !view.m_freeFly && player.m_eye != null)
                for (int i = 0; i < 4; i++)
                {
                    Quaternion rotation = player.m_eye.rotation;
                    Vector3 cameraAt = eye + rotation * view.m_offset - rotation * Vector3.forward * view.m_distance;
                    player.SetLookDir(at - cameraAt);
                    player.UpdateEyeRotation();
                }
            // The body turns only around the vertical axis. When the target is almost straight
            // above or below (less than about 1 mm away horizontally), the body keeps its facing,
            // because a zero direction has no rotation.
            Vector3 flat = new Vector3(at.x - eye.x, 0f, at.z - eye.z);
            if (flat.sqrMagnitude > 1e-6f) player.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            player.UpdateEyeRotation();
            Frame();
            Frame();
            return true;
        }

        /// <summary>
        /// Removes "(Clone)" wherever it occurs and trims, so "Rock(Clone)" becomes "Rock".
        /// </summary>
        public static string Name(GameObject go) => Regex.Replace(go.name, @"\(Clone\)", "").Trim();

        static Vector3 Center(GameObject go)
        {
            // The aim point is a character's center point if it has one, otherwise the center of
            // the first collider on it or below it, otherwise its position.
            Character character = go.GetComponent<Character>();
            if (character != null) return character.GetCenterPoint();
            Collider collider = go.GetComponentInChildren<Collider>();
            return collider != null ? collider.bounds.center : go.transform.position;
        }

        // The world's objects: the active scene roots that are things (not the managers, the UI or the camera).
        public static List<GameObject> WorldObjects()
        {
            // Lists only scene roots, never their children. A root must carry one of these
            // components or have a renderer below it. The local player and anything with a canvas
            // below or a camera on it are left out.
            var list = new List<GameObject>();
            foreach (GameObject go in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (go == null || !go.activeInHierarchy) continue;
                if (go.GetComponent<ZNetView>() == null && go.GetComponent<Character>() == null && go.GetComponent<ItemDrop>() == null
                    && go.GetComponent<Piece>() == null && go.GetComponentInChildren<Renderer>() == null) continue;
                // The second test matters when there is no local player. Then a root without a
                // Player would compare equal (null to null) and be skipped without it.
                if (go.GetComponent<Player>() == Player.m_localPlayer && go.GetComponent<Player>() != null) continue;
                if (go.GetComponentInChildren<Canvas>() != null || go.GetComponent<Camera>() != null) continue;
                list.Add(go);
            }
            return list;
        }

        /// <summary>
        /// Matches the cleaned name, the raw name or the localized character name, all
        /// case-insensitively. Returns the match nearest the player, or nearest the origin if there
        /// is no player. On equal distances the first one found is kept; with no match it returns
        /// null.
        /// </summary>
        static GameObject FindObject(string name)
        {
            Player player = Player.m_localPlayer;
            Vector3 from = player != null ? player.transform.position : Vector3.zero;
            GameObject best = null;
            float bestDistance = float.MaxValue;
            foreach (GameObject go in WorldObjects())
            {
                if (!string.Equals(Name(go), name, StringComparison.OrdinalIgnoreCase) && !string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Localize(go.GetComponent<Character>()?.m_name ?? ""), name, StringComparison.OrdinalIgnoreCase)) continue;
                float d = Vector3.Distance(from, go.transform.position);
                if (d < bestDistance) { bestDistance = d; best = go; }
            }
            return best;
        }

        // --- the UI: active objects under a canvas, found by name or by the text they show
        static List<GameObject> UiObjects()
        {
            // Collects every active RectTransform that has a Canvas on itself or above it, root by
            // root in hierarchy order. This order decides which match FindUi returns first.
            var list = new List<GameObject>();
            foreach (GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (root == null || !root.activeInHierarchy) continue;
                foreach (RectTransform rt in root.GetComponentsInChildren<RectTransform>())
                    if (rt.GetComponentInParent<Canvas>() != null) list.Add(rt.gameObject);
            }
            return list;
        }

        /// <summary>
        /// Strips rich-text tags, so "&lt;b&gt;Hi&lt;/b&gt;" becomes "Hi". Null becomes an empty
        /// string.
        /// </summary>
        static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Trim();

        /// <summary>
        /// A path is tried when the text has a slash; otherwise the exact object name, then the
        /// exact shown text, then text that contains it. The first hit in UiObjects order wins. An
        /// empty name falls through to the first enabled text. Both sides of the path test get a
        /// leading "/", so "a/b" does not match a path ending in "xa/b".
        /// </summary>
        static GameObject FindUi(string what)
        {
            List<GameObject> all = UiObjects();
            // "parent/child" names an element by the end of its path (e.g. cargo/Element 0,0).
            if (what.Contains('/'))
                return all.FirstOrDefault(go => ("/" + PathOf(go.transform, null)).EndsWith("/" + what, StringComparison.OrdinalIgnoreCase));
            GameObject found = all.FirstOrDefault(go => string.Equals(go.name, what, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
            foreach (GameObject go in all)
            {
                TMP_Text text = go.GetComponent<TMP_Text>();
                if (text != null && text.enabled && string.Equals(Plain(text.text), what, StringComparison.OrdinalIgnoreCase)) return go;
            }
            foreach (GameObject go in all)
            {
                TMP_Text text = go.GetComponent<TMP_Text>();
                if (text != null && text.enabled && Plain(text.text).IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0) return go;
            }
            return null;
        }

        // Presses on a UI element, moves the pointer by dx, dy screen units over a few frames and lets go.
        static bool Drag(string what, float dx, float dy)
        {
            // The drag starts at the element's center. The pointer-down goes to the nearest
            // handler in the hierarchy. pointerPress is set to that handler, or else to the
            // nearest click handler, so the closing click reaches the same object.
            GameObject target = FindUi(what);
            if (target == null) return Fail("no UI element " + what);
            RectTransform rect = target.transform as RectTransform;
            Vector2 start = rect != null ? (Vector2)rect.TransformPoint(rect.rect.center) : (Vector2)target.transform.position;
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = start, eligibleForClick = true };
            GameObject down = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            data.pointerPress = down ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            GameObject dragged = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            if (dragged == null) return Fail("nothing to drag on " + what);
            data.dragging = true;
            ExecuteEvents.Execute(dragged, data, ExecuteEvents.beginDragHandler);
            // The pointer moves in five equal steps with a frame after each. For dx 100 and dy 0,
            // the offsets are 20, 40, 60, 80 and 100.
            const int Steps = 5;
            for (int i = 1; i <= Steps; i++)
            {
                data.position = start + new Vector2(dx, dy) * i / Steps;
                ExecuteEvents.Execute(dragged, data, ExecuteEvents.dragHandler);
                Frame();
            }
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerUpHandler);
            data.dragging = false;
            ExecuteEvents.Execute(dragged, data, ExecuteEvents.endDragHandler);
            // A click follows the drag only if no handler cleared eligibleForClick and there is a
            // press target.
            if (data.eligibleForClick && data.pointerPress != null) ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
            Frame();
            return true;
        }

        // Types a text into the open text box and confirms it with Enter.
        static bool TypeText(string text)
        {
            // Fails when no text box is visible. Otherwise the text is set through
            // TextInput.SetText and one frame runs.
            if (!TextInput.IsVisible()) return Fail("no text box open");
            TextInput.instance.SetText(text);
            Frame();
            return true;
        }

        static bool Click(string what, bool right)
        {
            GameObject target = FindUi(what);
            if (target == null) return Fail("no UI element " + what);

            // An inventory slot: the grid's own click handling (left selects, right uses).
            foreach (InventoryGrid grid in UnityEngine.Object.FindObjectsByType<InventoryGrid>(FindObjectsSortMode.None))
                foreach (InventoryGrid.Element element in grid.m_elements)
                    if (element.m_go != null && (target == element.m_go || target.transform.IsChildOf(element.m_go.transform)))
                    {
                        if (right) grid.OnRightClick(element);
                        else grid.OnLeftClick(element, InventoryGrid.Modifier.Select);
                        Frame();
                        return true;
                    }

            // Anything else gets a synthetic press, release and click, each through the hierarchy.
            // The click counts if either the press or the click found a handler.
            var data = new PointerEventData(EventSystem.current)
            {
                button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left,
                clickCount = 1,
                eligibleForClick = true,
            };
            GameObject down = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            data.pointerPress = down ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerUpHandler);
            GameObject clicked = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler);
            if (down == null && clicked == null) return Fail("nothing to click on " + what);
            Frame();
            return true;
        }

        // --- the sounds started within 40 m of the player since the last show, by clip
        static readonly List<string> s_heard = new List<string>();

        /// <summary>
        /// Records the clip name of each sound started within 40 m of the local player. With no
        /// player, every sound with a clip is recorded. The list grows until Show reads and clears
        /// it.
        /// </summary>
        static void Heard(AudioSource source)
        {
            Player player = Player.m_localPlayer;
            if (source.clip == null || (player != null && Vector3.Distance(player.transform.position, source.transform.position) > 40f)) return;
            s_heard.Add(source.clip.name);
        }

        // --- show: what the screen shows now
        static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text ?? "") : text ?? "";
        /// <summary>
        /// Prints one decimal per axis, so (1.234, 0, -5.06) prints as "(1.2, 0.0, -5.1)".
        /// </summary>
        static string V(Vector3 v) => string.Format(Inv, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        public string Show()
        {
            var sb = new StringBuilder();
            string clock = "";
            if (EnvMan.instance != null)
            {
                float f = EnvMan.instance.GetDayFraction();
                // The clock comes from the day fraction. 0.26 gives hour (int)6.24 = 6 and minute
                // (int)374.4 % 60 = 14, shown as "06:14".
                clock = string.Format(Inv, ", day {0} {1:00}:{2:00}, {3}", EnvMan.instance.GetDay(), (int)(f * 24f), (int)(f * 1440f) % 60,
                    EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "");
            }
            sb.AppendLine(string.Format(Inv, "=== screen at {0:0.00} s{1}", Time.time, clock));

            if (MessageHud.instance != null)
                foreach (MessageHud.Message m in MessageHud.instance.m_messages)
                    sb.AppendLine("message (" + m.m_type + "): " + Plain(m.m_text) + (m.m_amount > 1 ? " x" + m.m_amount : ""));
            // Sounds are grouped by clip name in the order they were first heard, with "xN" for
            // repeats. Clearing the list afterwards means each show reports only what was heard
            // since the previous one.
            foreach (var clip in s_heard.GroupBy(c => c))
                sb.AppendLine("heard: " + clip.Key + (clip.Count() > 1 ? " x" + clip.Count() : ""));
            s_heard.Clear();

            // The hover text as the hud shows it at the crosshair (else the hovered thing's own text).
            Player player = Player.m_localPlayer;
            // The hud's hover label is used while it is active. Otherwise the text comes from the
            // nearest Hoverable on or above the hovered object, localized. Line breaks print as "
            // | ".
            string hoverText = Hud.instance != null && Hud.instance.m_hoverName != null && Hud.instance.m_hoverName.isActiveAndEnabled
                ? Plain(Hud.instance.m_hoverName.text) : "";
            if (hoverText.Length == 0 && player != null && player.GetHoverObject() != null)
            {
                Hoverable hoverable = player.GetHoverObject().GetComponentInParent<Hoverable>();
                if (hoverable != null) hoverText = Plain(Localize(hoverable.GetHoverText()));
            }
            if (hoverText.Length > 0) sb.AppendLine("hover: " + hoverText.Replace("\n", " | "));
            if (TextInput.IsVisible()) sb.AppendLine("text box: " + Plain(Localize(TextInput.instance.m_topic)));

            ShowPanels(sb);

            if (player != null)
            {
                // Time left is ttl minus elapsed time, shown only when ttl is positive. A ttl of
                // 300 with 45.6 s passed prints "(254s left)".
                foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
                    sb.AppendLine(string.Format(Inv, "status: {0}{1}", Plain(Localize(se.m_name)), se.m_ttl > 0f ? string.Format(Inv, " ({0:0}s left)", se.m_ttl - se.m_time) : ""));
            }
            if (Minimap.instance != null)
            {
                sb.AppendLine("map: " + Minimap.instance.m_mode);
                foreach (Minimap.PinData pin in Minimap.instance.m_pins)
                    sb.AppendLine("pin: " + pin.m_type + " '" + Plain(Localize(pin.m_name)) + "' at " + V(pin.m_pos));
            }

            Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
            if (camera != null) sb.AppendLine("camera: at " + V(camera.transform.position) + " looking " + V(camera.transform.forward));
            if (player != null)
            {
                sb.AppendLine(string.Format(Inv, "player: at {0} facing {1}, health {2:0}/{3:0}", V(player.transform.position), V(player.transform.forward), player.GetHealth(), player.GetMaxHealth()));
                // The body's pose (the muscles away from rest) and the lights it carries.
                Animator animator = player.GetComponentInChildren<Animator>();
                // Only humanoid animators are read. A muscle is listed when its value is more than
                // 0.01 away from zero, and its name comes from the same index in
                // HumanTrait.MuscleName.
                if (animator != null && animator.isHuman)
                {
                    HumanPose pose = new HumanPose();
                    new HumanPoseHandler(animator.avatar, animator.transform).GetHumanPose(ref pose);
                    string[] names = HumanTrait.MuscleName;
                    var moved = Enumerable.Range(0, pose.muscles.Length).Where(i => Mathf.Abs(pose.muscles[i]) > 0.01f)
                        .Select(i => string.Format(Inv, "{0} {1:0.00}", names[i], pose.muscles[i])).ToList();
                    if (moved.Count > 0) sb.AppendLine("player pose: " + string.Join(", ", moved));
                }
                foreach (Light light in player.GetComponentsInChildren<Light>())
                    if (light.enabled && light.gameObject.activeInHierarchy && light.intensity > 0f) sb.AppendLine(string.Format(Inv, "player light: {0} {1:0.00}", light.name, light.intensity));
                // The inventory is listed only while the inventory screen is visible.
                if (InventoryGui.IsVisible())
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                        sb.AppendLine(string.Format(Inv, "inventory: {0} x{1} at {2},{3}{4}", Plain(Localize(item.m_shared.m_name)), item.m_stack, item.m_gridPos.x, item.m_gridPos.y, item.m_equipped ? " (equipped)" : ""));
            }

            if (camera != null)
            {
                // An object is listed when its position lies within 40 m of the player (or of the
                // camera without one) and its center projects in front of the camera and inside
                // the camera's pixel area.
                Vector3 from = player != null ? player.transform.position : camera.transform.position;
                var seen = new List<(float d, string line)>();
                foreach (GameObject go in WorldObjects())
                {
                    Vector3 at = Center(go);
                    float d = Vector3.Distance(from, go.transform.position);
                    if (d > 40f) continue;
                    Vector3 s = camera.WorldToScreenPoint(at);
                    if (s.z <= 0f || s.x < 0f || s.y < 0f || s.x > camera.pixelWidth || s.y > camera.pixelHeight) continue;
                    seen.Add((d, string.Format(Inv, "in view: {0} at {1}, {2:0.0} m", Name(go), V(go.transform.position), d)));
                    // The lights it carries (a glow), with how bright they are.
                    foreach (Light light in go.GetComponentsInChildren<Light>())
                        if (light.enabled && light.intensity > 0f) seen.Add((d, string.Format(Inv, "light: {0} {1} {2:0.00}", Name(go), light.name, light.intensity)));
                    // The parts the plug-in hangs on it that are drawn now (a pack, gear), with the texture they show,
                    // and the textures drawn on its own body (a plumage).
                    var parts = new List<string>();
                    var skins = new List<string>();
                    foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>())
                    {
                        if (!renderer.enabled) continue;
                        string texture = renderer.sharedMaterial != null && renderer.sharedMaterial.mainTexture != null ? renderer.sharedMaterial.mainTexture.name : null;
                        Transform part = renderer.transform;
                        while (part != go.transform && !part.name.StartsWith("Birdheim_", StringComparison.Ordinal)) part = part.parent;
                        if (part != go.transform) parts.Add(renderer.name + (texture != null ? " (" + texture + ")" : ""));
                        else if (texture != null) skins.Add(texture);
                    }
                    // Identical part lines are grouped with "xN", and skin textures are listed
                    // once each.
                    if (parts.Count > 0) seen.Add((d, "on " + Name(go) + ": " + string.Join(", ", parts.GroupBy(p => p).Select(p => p.Key + (p.Count() > 1 ? " x" + p.Count() : "")))));
                    if (skins.Count > 0) seen.Add((d, "skin: " + Name(go) + " " + string.Join(", ", skins.Distinct())));
                }
                // Lines are sorted by distance. OrderBy is stable, so the lines for one object
                // stay together in the order they were added.
                foreach (var (_, text) in seen.OrderBy(s => s.d)) sb.AppendLine(text);
            }
            return sb.ToString();
        }

        // The plug-in's settings as a settings window lists them (those whose "Section.Key" holds the filter), greyed out where read-only.
        string Settings(string filter)
        {
            // Lists keys whose "Section.Key" contains the filter, case-insensitively; an empty
            // filter lists every key. An entry counts as read-only when any of its description
            // tags has a public field named ReadOnly holding true.
            var sb = new StringBuilder();
            foreach (BepInEx.Configuration.ConfigDefinition key in Plugin.Config.Keys)
            {
                string name = key.Section + "." + key.Key;
                if (name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                BepInEx.Configuration.ConfigEntryBase entry = Plugin.Config[key];
                bool readOnly = (entry.Description.Tags ?? Array.Empty<object>())
                    .Any(tag => tag?.GetType().GetField("ReadOnly")?.GetValue(tag) is true);
                sb.AppendLine("setting: " + name + " = " + entry.GetSerializedValue() + (readOnly ? " (read-only)" : ""));
            }
            return sb.ToString();
        }

        // Every active panel under a canvas, with the texts it shows.
        static void ShowPanels(StringBuilder sb)
        {
            // For each active root that has a canvas, only the first canvas found under it is
            // used, and only that canvas's direct children count as panels.
            foreach (GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (root == null || !root.activeInHierarchy || root.GetComponentInChildren<Canvas>() == null) continue;
                Canvas canvas = root.GetComponentInChildren<Canvas>();
                Transform top = canvas.transform;
                foreach (Transform panel in top)
                {
                    if (!panel.gameObject.activeInHierarchy) continue;
                    // The inventory screen is moved off the screen by its animator while it is closed.
                    if (panel.GetComponent<InventoryGui>() != null && !InventoryGui.IsVisible()) continue;
                    var texts = new List<string>();
                    // Paths are given relative to the panel. Pictures count only when their alpha
                    // is above 0.01, and a panel with nothing to list is left out.
                    foreach (TMP_Text text in panel.GetComponentsInChildren<TMP_Text>())
                    {
                        if (!text.enabled) continue;
                        string shown = Plain(text.text).Replace("\n", " | ");
                        if (shown.Length > 0) texts.Add(PathOf(text.transform, panel) + ": " + shown);
                    }
                    // Pictures drawn from a texture (overlays, vignettes, map layers), with how opaque they are.
                    foreach (UnityEngine.UI.RawImage image in panel.GetComponentsInChildren<UnityEngine.UI.RawImage>())
                        if (image.enabled && image.texture != null && image.color.a > 0.01f)
                            texts.Add(string.Format(Inv, "{0}: picture {1} {2}x{3}, alpha {4:0.00}", PathOf(image.transform, panel), image.texture.name, image.texture.width, image.texture.height, image.color.a));
                    if (texts.Count == 0) continue;
                    sb.AppendLine("panel " + panel.name + ":");
                    foreach (string t in texts) sb.AppendLine("  " + t);
                }
            }
        }

        /// <summary>
        /// Builds the path from t's parent chain up to top, which is excluded, and reverses it so
        /// it reads from the top down. For a label under a button under panel P, PathOf(label, P)
        /// gives "Button/Label". With top null, or top not an ancestor of t, the path runs from the
        /// scene root.
        /// </summary>
        static string PathOf(Transform t, Transform top)
        {
            var names = new List<string>();
            for (; t != null && t != top; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names);
        }
    }
}
