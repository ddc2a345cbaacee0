// The example host: loads the plug-in as the mod loader does and drives the game world from typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TALTATO.LocationIntro;
using TALTATO.TotemOfSongs;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Wraps a small game world around the plug-in and turns one-line text commands into game
    /// actions. Start points the loader at a folder, adds the plug-in, builds the World and runs
    /// one frame. Run splits each line into a verb and its arguments, then drives the game's
    /// singletons, the input, the plug-in's menu window and its config file. After most actions it
    /// advances time through EngineLoop, so their effects settle before the next line. Stop
    /// destroys every root object and resets the statics that would outlive a world, so a later
    /// Start begins afresh. Between commands the host keeps the creatures spawned by `enemies`, the
    /// snapshot taken by `save` and the home-zone trigger made by `zone`.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Frame rate of the driven loop: each single frame steps 1/30 second, and every Wait hands
        /// this rate to EngineLoop.Run.
        /// </summary>
        private const float Fps = 30f;
        /// <summary>
        /// Reflection flags for members that are not public: the plug-in's Config property, the
        /// menu's Cursor method and a row's Name field.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Creatures spawned by `enemies`, so that `calm` removes exactly these. Entries may
        /// already have been destroyed in the game, which is why `calm` checks them for null.
        /// </summary>
        private readonly List<GameObject> _creatures = new List<GameObject>();
        /// <summary>
        /// Snapshot of the networked objects. `save` fills it, `load` reads it, and it stays null
        /// until the first `save`.
        /// </summary>
        private List<ZDO> _saved;
        /// <summary>
        /// At most one home-zone trigger at a time. Each `zone` command first makes the player exit
        /// the current trigger and destroys it.
        /// </summary>
        private ZoneTrigger _zone;

        public Plugin Plugin { get; private set; }
        /// <summary>
        /// Read each time from the game's static, so it follows the player that World.Build
        /// created.
        /// </summary>
        public Player Player => Player.m_localPlayer;

        /// <summary>Sets the loader's folder, loads the plug-in, then builds the world and runs its first frame.</summary>
        public static Host Start(string folder)
        {
            // Made absolute so the config folder below, and the plug-in's config file in it,
            // resolve the same way whatever the working directory is later.
            Paths.BepInExRootPath = Path.GetFullPath(folder);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            // A fixed seed makes Unity's random numbers, and any random choices drawn from them,
            // repeat from run to run.
            UnityEngine.Random.InitState(1);
            // The input is process-wide: each world starts with the mouse, whatever an earlier one used.
            ZInput.SetGamepadActive(false);
            // The plug-in is added while no world exists yet, as the loader does; World.Build then
            // creates the game objects it works with.
            var host = new Host { Plugin = Chainloader.AddPlugin<Plugin>() };
            World.Build();
            // One frame, so the newly built components get their first update before any command
            // runs.
            EngineLoop.Frame(1f / Fps);
            return host;
        }

        /// <summary>Removes the plug-in and every object of the world, as quitting the game does.</summary>
        public void Stop()
        {
            // Passing true includes inactive objects, so the inactive prefab holder is found and
            // destroyed too.
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
            {
                // Only roots are destroyed, since each root takes its children with it. Children
                // still listed in the array then compare equal to null and are skipped.
                if (go != null && go.transform.parent == null) UnityEngine.Object.DestroyImmediate(go);
            }
            // The trigger registry is static, so without this reset the zones of this world would
            // carry into the next one.
            ZoneTrigger.ResetAll();
            // The biome map is the game's static; the next world starts in the Meadows, not where this one ended.
            Heightmap.BiomeAt = p => Heightmap.Biome.Meadows;
        }

        public void Wait(float seconds)
        {
            EngineLoop.Run(seconds, Fps);
        }

        /// <summary>
        /// Text after '#' is dropped. The first word picks the case, and the remaining words,
        /// joined by single spaces, form `arg`. Blank and comment-only lines do nothing. A missing
        /// word or an unreadable number throws, and Main prints it; for example, `goto 10` fails
        /// when it reads a[2].
        /// </summary>
        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            // Null separators split on any whitespace, and RemoveEmptyEntries collapses runs of
            // it, so "goto   10  -5" gives ["goto", "10", "-5"].
            string[] a = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            string arg = a.Length > 1 ? string.Join(" ", a, 1, a.Length - 1) : "";
            // Only the exact word "on" switches a toggle on; "off", any other word or no word at
            // all means off.
            bool on = arg == "on";
            // The position is taken before the command runs; `goto` and `dungeon` keep the axes
            // they don't change from it.
            Vector3 pos = Player.transform.position;
            switch (a[0])
            {
                case "wait": Wait(F(a[1])); break;
                case "biome":
                    // Parsing ignores case, so "biome blackforest" works. An unknown name throws.
                    var biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), arg, true);
                    // Replaces the game's biome lookup with a constant, so every point reports
                    // this biome until the next `biome` command or Stop.
                    Heightmap.BiomeAt = p => biome;
                    break;
                case "day": EnvMan.instance.SetDayFraction(0.5f); break;
                case "night": EnvMan.instance.SetDayFraction(0f); break;
                // `storm off` passes an empty name, the same value `dungeon off` uses to stop
                // forcing an environment.
                case "storm": EnvMan.instance.SetForceEnvironment(on ? "ThunderStorm" : ""); break;
                case "dungeon":
                    // The player is raised to 5000 m and given the Crypt environment, whose music
                    // World sets to forestcrypt; off brings the player back down to height 0.
                    Player.transform.position = new Vector3(pos.x, on ? 5000f : 0f, pos.z);
                    EnvMan.instance.SetForceEnvironment(on ? "Crypt" : "");
                    break;
                // Only x and z change, so a player who is up in a dungeon stays there.
                case "goto": Player.transform.position = new Vector3(F(a[1]), pos.y, F(a[2])); break;
                case "shelter": Player.SetShelter(on); break;
                case "dead": Player.SetDead(on); break;
                case "key": ZoneSystem.instance.SetGlobalKey(arg); break;
                // The word "none" passes null instead of a music name.
                case "music": MusicMan.instance.TriggerMusic(arg == "none" ? null : arg); break;
                case "raid":
                    // `raid end` resets the running event. Any other word starts the event of that
                    // name at the player, e.g. `raid army_eikthyr`.
                    if (arg == "end") RandEventSystem.instance.ResetRandomEvent();
                    else RandEventSystem.instance.SetRandomEventByName(arg, pos);
                    break;
                case "enemies":
                    // Spawns n copies of prefab a[1], spread evenly on an 8 m circle around the
                    // player; with n = 4 the angles are 0, 90, 180 and 270 degrees. With n = 0
                    // nothing is spawned. The prefab needs a BaseAI, as World's creatures have.
                    for (int i = 0, n = int.Parse(a[2]); i < n; i++)
                    {
                        float angle = i * 2f * Mathf.PI / n;
                        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(a[1]),
                            pos + new Vector3(Mathf.Cos(angle) * 8f, 0f, Mathf.Sin(angle) * 8f), Quaternion.identity);
                        // Each creature is alerted with the player as its target from its first
                        // frame.
                        go.GetComponent<BaseAI>().SetAlerted(true);
                        go.GetComponent<BaseAI>().SetTarget(Player);
                        _creatures.Add(go);
                    }
                    break;
                case "calm":
                    // Destroyed through the net scene, like any networked object.
                    foreach (GameObject go in _creatures) if (go != null) ZNetScene.instance.Destroy(go);
                    _creatures.Clear();
                    break;
                case "bed":
                    // Placed at height 0 and owned by World.PlayerId, the id given to the player.
                    UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), new Vector3(F(a[1]), 0f, F(a[2])),
                        Quaternion.identity).GetComponent<Bed>().SetOwner(World.PlayerId);
                    break;
                // Icon1 is the pin type that `zone` looks for as a home. The pin's label is the
                // rest of the line.
                case "pin": Minimap.instance.AddPin(pos, Minimap.PinType.Icon1, arg, true, false); break;
                case "build": Build(new Vector3(F(a[1]), 0f, F(a[2]))); break;
                case "aim": Aim(arg); break;
                // The short wait lets the press be handled before the next command.
                case "use": ZInput.PressButton("Use"); Wait(0.2f); break;
                // Hold and press together start a held use. After the given seconds, the release
                // and a short wait let the game see the button go up.
                case "hold":
                    ZInput.HoldButton("Use", true);
                    ZInput.PressButton("Use");
                    Wait(F(a[1]));
                    ZInput.HoldButton("Use", false);
                    Wait(0.1f);
                    break;
                // One frame first, so the hover target follows any camera move made by `aim`.
                // Newlines become " | " so the text stays on one line.
                case "hover": EngineLoop.Frame(1f / Fps); Console.WriteLine("hover: " + Player.HoverText().Replace("\n", " | ")); break;
                case "press":
                    // Escape is sent as a raw key; every other name goes through the button
                    // mapping, e.g. `press Jump`.
                    if (a[1] == "Escape") ZInput.PressKey(KeyCode.Escape);
                    else ZInput.PressButton(a[1]);
                    Wait(0.1f);
                    break;
                case "pad": ZInput.SetGamepadActive(on); break;
                // One frame follows, so the wheel value is read before the next command.
                case "wheel": ZInput.SetMouseScrollWheel(F(a[1])); EngineLoop.Frame(1f / Fps); break;
                case "click": Click(arg); break;
                case "pick": Pick(int.Parse(a[1])); break;
                case "open": Window(arg, true); break;
                case "close": Window(arg, false); break;
                case "zone": Zone(arg); break;
                case "save":
                    // Each object is cloned, so later changes in the world leave the snapshot as
                    // it was.
                    _saved = ZDOMan.instance.GetAllZDOs().ConvertAll(z => z.Clone());
                    Console.WriteLine("saved " + _saved.Count + " objects");
                    break;
                case "load":
                    // Order matters: the scene's instances go first, the saved data then replaces
                    // the object data, and the scene rebuilds its instances from that data.
                    ZNetScene.instance.Shutdown();
                    ZDOMan.instance.Load(_saved);
                    ZNetScene.instance.CreateObjects();
                    Wait(0.1f);
                    Console.WriteLine("loaded " + _saved.Count + " objects");
                    break;
                case "destroy":
                    // `destroy plugin` destroys the plug-in's component. Any other argument
                    // destroys the totem nearest the player, or nothing when no totem exists.
                    if (arg == "plugin")
                    {
                        UnityEngine.Object.Destroy(Plugin);
                        break;
                    }
                    Totem t = NearestTotem();
                    if (t != null) ZNetScene.instance.Destroy(t.gameObject);
                    break;
                // Section and key are single words and the value is the rest of the line, so `set
                // General Volume 0.5` writes "Volume = 0.5" under [General].
                case "set": Set(a[1], a[2], a.Length > 3 ? string.Join(" ", a, 3, a.Length - 3) : ""); break;
                case "status": Status(); break;
                case "screen": Screen(); break;
                case "config": Console.Write(File.ReadAllText(ConfigFile().ConfigFilePath)); break;
                default: Console.WriteLine("unknown command: " + a[0]); break;
            }
        }

        private static float F(string s)
        {
            // The invariant culture reads "0.5" the same way whatever the machine's locale is.
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        // As the game places a piece: the ghost stands at the point for a frame, then the attack button places it.
        private void Build(Vector3 at)
        {
            // The totem must be among the hammer's build pieces, because that is where the player
            // can pick it from; otherwise the command prints a message and builds nothing.
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject piece = table.m_pieces.Find(p => p != null && p.name == Totem.PrefabName);
            if (piece == null)
            {
                Console.WriteLine("no Totem of Songs in the hammer's pieces");
                return;
            }
            // Order matters: choose the piece, set the point, wait so the ghost appears there,
            // press Attack, wait, then clear the piece so later presses don't build again.
            Player.SetBuildPiece(piece.GetComponent<Piece>());
            Player.PlacementPoint = at;
            Wait(0.1f);
            ZInput.PressButton("Attack");
            Wait(0.1f);
            Player.SetBuildPiece(null);
            Wait(0.1f);
        }

        private static Totem NearestTotem()
        {
            // Destroyed totems still in the list are skipped. On a tie in distance the earlier
            // totem is kept, and the result is null when no totem exists.
            Totem best = null;
            foreach (Totem t in Totem.All)
            {
                if (t != null && (best == null || Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position)
                    < Vector3.Distance(best.transform.position, Player.m_localPlayer.transform.position))) best = t;
            }
            return best;
        }

        // The camera looks at the part from two metres away, on the line from the player's eyes.
        private void Aim(string part)
        {
            Totem t = NearestTotem();
            if (t == null)
            {
                Console.WriteLine("no totem");
                return;
            }
            // Target heights above the totem's base: 1.95 m for "crown" and 0.8 m for any other
            // part. "raven" then replaces the target with the raven's own position.
            Vector3 target = t.transform.position + new Vector3(0f, part == "crown" ? 1.95f : 0.8f, 0f);
            if (part == "raven")
            {
                TotemCrow crow = t.GetComponentInChildren<TotemCrow>();
                if (crow == null)
                {
                    Console.WriteLine("no raven");
                    return;
                }
                target = crow.transform.position;
            }
            Vector3 eyes = Player.transform.position + new Vector3(0f, 1.7f, 0f);
            Vector3 dir = target - eyes;
            // Only the horizontal direction is used, so the camera looks level. When the target is
            // within 0.1 m of the eyes across the ground (a squared length of 0.01), the camera
            // looks along +z instead of normalizing a near-zero vector.
            dir = new Vector3(dir.x, 0f, dir.z).sqrMagnitude < 0.01f ? Vector3.forward : new Vector3(dir.x, 0f, dir.z).normalized;
            Transform cam = GameCamera.instance.transform;
            // The camera stands 2 m back from the target along that line.
            cam.position = target - dir * 2f;
            cam.rotation = Quaternion.LookRotation(dir);
        }

        private static GameObject Open()
        {
            // The plug-in's window is found by the name of its root object. When it is missing,
            // callers get null and a message is printed.
            GameObject root = GameObject.Find("TALTATO_MusicMenu");
            if (root == null) Console.WriteLine("no window open");
            return root;
        }

        // A click lands on the first row, box or dropdown under the window whose text holds the words.
        private void Click(string text)
        {
            GameObject root = Open();
            if (root == null) return;
            // Controls come in hierarchy order, so the first match wins. The match ignores case
            // and looks for the words anywhere, so "day" matches both "Day music" and "Midday".
            foreach (Selectable s in root.GetComponentsInChildren<Selectable>())
            {
                foreach (TMP_Text t in Labels(s))
                {
                    if (t.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // ExecuteHierarchy hands the click to the nearest object, from the control
                        // upward, that handles clicks.
                        ExecuteEvents.ExecuteHierarchy(s.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
                        Wait(0.1f);
                        return;
                    }
                }
            }
            Console.WriteLine("nothing to click holds '" + text + "'");
        }

        // A control's own texts, or those of the row it sits in; a dropdown's own text is only its value, so its row's too.
        private static IEnumerable<TMP_Text> Labels(Selectable s)
        {
            TMP_Text[] own = s.GetComponentsInChildren<TMP_Text>();
            // A control's own texts are used unless it has none or is a dropdown; then the texts
            // of its parent's whole subtree are used, which include its own. A control without a
            // parent keeps its own texts, even when there are none.
            return (own.Length > 0 && !(s is TMP_Dropdown)) || s.transform.parent == null ? own : s.transform.parent.GetComponentsInChildren<TMP_Text>();
        }

        /// <summary>
        /// Clicks option n, counted from 0, of the first expanded dropdown, so `pick 0` picks the
        /// top option. The options are the Toggles in its open list.
        /// </summary>
        private void Pick(int n)
        {
            GameObject root = Open();
            if (root == null) return;
            foreach (TMP_Dropdown d in root.GetComponentsInChildren<TMP_Dropdown>())
            {
                if (!d.IsExpanded) continue;
                Toggle[] items = d.listObject.GetComponentsInChildren<Toggle>();
                if (n < 0 || n >= items.Length)
                {
                    Console.WriteLine("no option " + n);
                    return;
                }
                ExecuteEvents.ExecuteHierarchy(items[n].gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
                Wait(0.1f);
                return;
            }
            Console.WriteLine("no dropdown open");
        }

        private static void Window(string name, bool show)
        {
            // Unknown names do nothing. The map has no hidden mode here, so `close map` returns it
            // to small.
            switch (name)
            {
                case "inventory": if (show) InventoryGui.instance.Show(); else InventoryGui.instance.Hide(); break;
                case "menu": if (show) Menu.instance.Show(); else Menu.instance.Hide(); break;
                case "map": Minimap.instance.SetMapMode(show ? Minimap.MapMode.Large : Minimap.MapMode.Small); break;
            }
        }

        // The other mod's home zone: a trigger at the home pin that the player enters or leaves.
        private void Zone(string kind)
        {
            // The player's collider is what the trigger's enter and exit calls receive.
            Collider body = Player.GetComponent<Collider>();
            if (_zone != null)
            {
                // The old zone is exited before it is destroyed, so the exit is always reported
                // before the next enter.
                _zone.OnTriggerExit(body);
                UnityEngine.Object.Destroy(_zone.gameObject);
                _zone = null;
            }
            // Accepts "home", "homeext" or "off", with an optional radius, e.g. "homeext 40". Any
            // first word other than "homeext" and "off" makes a Home zone.
            string[] a = kind.Split(' ');
            if (a[0] == "off") return;
            // The home pin nearest the player, as a world may hold several homes.
            Minimap.PinData pin = null;
            foreach (Minimap.PinData p in Refl.Pins(Minimap.instance))
            {
                // Distance is measured across the ground only, so height plays no part; a player
                // up in a dungeon still finds the pin below.
                if (p.m_type == Minimap.PinType.Icon1 && (pin == null || Utils.DistanceXZ(p.m_pos, Player.transform.position)
                    < Utils.DistanceXZ(pin.m_pos, Player.transform.position))) pin = p;
            }
            if (pin == null)
            {
                Console.WriteLine("no home pin");
                return;
            }
            _zone = new GameObject("HomeZone").AddComponent<ZoneTrigger>();
            _zone.Kind = a[0] == "homeext" ? ZoneKind.HomeExt : ZoneKind.Home;
            _zone.Pin = pin;
            // Without a second word the radius is 60.
            _zone.Radius = a.Length > 1 ? F(a[1]) : 60f;
            _zone.transform.position = pin.m_pos;
            // The enter call is made directly, so the player counts as inside without moving.
            _zone.OnTriggerEnter(body);
        }

        private ConfigFile ConfigFile()
        {
            // Config is a property of BaseUnityPlugin that is not public; reflection reads it to
            // get the plug-in's ConfigFile.
            return (ConfigFile)typeof(BaseUnityPlugin).GetProperty("Config", Any).GetValue(Plugin);
        }

        // Writes one value into the config file, then has the loader read the file again.
        private void Set(string section, string key, string value)
        {
            // Each line is trimmed for the test only. A line that starts with "[" opens a section.
            // Inside the named section, every line that starts with "key =" is replaced whole. A
            // key that is not in the file adds nothing, and all other lines are kept as they were.
            ConfigFile cfg = ConfigFile();
            var lines = new List<string>(File.ReadAllLines(cfg.ConfigFilePath));
            string current = "";
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i].Trim();
                if (l.StartsWith("[")) current = l.Trim('[', ']');
                else if (current == section && l.StartsWith(key + " =")) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(cfg.ConfigFilePath, lines);
            // Reload reads the edited file, so the plug-in's config entries take the new value.
            cfg.Reload();
            Console.WriteLine("[" + section + "] " + key + " = " + value);
        }

        private void Status()
        {
            MusicMan mm = MusicMan.instance;
            // Refl reads the music manager's private source and current music name.
            AudioSource src = Refl.MusicSource(mm);
            Console.WriteLine("game music: '" + Refl.CurrentMusicName(mm) + "' clip " + Name(src.clip) + (src.mute ? " muted" : "")
                + " volume " + src.volume.ToString("0.00", CultureInfo.InvariantCulture));
            // Every AudioSource on the plug-in's own object is listed.
            foreach (AudioSource s in Plugin.GetComponents<AudioSource>())
            {
                Console.WriteLine("plug-in source: clip " + Name(s.clip) + (s.isPlaying ? " playing" : " stopped")
                    + " volume " + s.volume.ToString("0.00", CultureInfo.InvariantCulture));
            }
            foreach (Totem t in Totem.All)
            {
                Light light = t.GetComponentInChildren<Light>(true);
                TotemRaven raven = t.GetComponentInChildren<TotemRaven>(true);
                Console.WriteLine("totem at " + t.transform.position + ": " + (t.On ? "on" : "off") + (t.IsHome ? ", home" : ", standard")
                    + ", plays " + t.Plays + ", day '" + t.Day + "', night '" + t.Night + "', volume " + t.Volume
                    + ", tint " + (light != null ? light.color.ToString() : "none")
                    + ", raven " + (raven != null && raven.gameObject.activeInHierarchy ? "shown" : "none")
                    + (raven != null && raven.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh.subMeshCount == 2 ? " with its note" : ""));
            }
            // A raven whose totem is gone flies off on its own.
            foreach (TotemRaven r in UnityEngine.Object.FindObjectsOfType<TotemRaven>()) if (r.transform.parent == null) Console.WriteLine("raven on its own at " + r.transform.position);
        }

        private static string Name(UnityEngine.Object o)
        {
            // Unity's null test also catches destroyed objects, which print as "none".
            return o != null ? "'" + o.name + "'" : "none";
        }

        // The open window as text: its active texts in order, boxes, dropdowns, sliders and the cursor's row.
        private static void Screen()
        {
            GameObject root = Open();
            if (root == null) return;
            var sb = new StringBuilder();
            Walk(root.transform, sb);
            Console.Write(sb.ToString());
            // The menu's static Cursor method is not public. It returns the row under the cursor
            // or null, and that row's Name field holds its label.
            MethodInfo cursor = typeof(Plugin).Assembly.GetType("TALTATO.TotemOfSongs.MusicMenu").GetMethod("Cursor", Any);
            object row = cursor.Invoke(null, null);
            TMP_Text name = row != null ? row.GetType().GetField("Name", Any).GetValue(row) as TMP_Text : null;
            Console.WriteLine("cursor: " + (name != null ? name.text : "none"));
            // The masked list's content moves up as it scrolls.
            foreach (RectMask2D mask in root.GetComponentsInChildren<RectMask2D>())
            {
                // The first child of each mask is taken as the list's content; its y offset is the
                // scroll distance in pixels.
                Console.WriteLine("list scrolled " + ((RectTransform)mask.transform.GetChild(0)).anchoredPosition.y + " px");
            }
        }

        /// <summary>
        /// Walks depth-first in child order, writing one line per item and skipping inactive
        /// subtrees whole. A dropdown writes its caption and hides its children while it is closed.
        /// A checked toggle writes "  [x]". Texts are written with their rich-text tags removed by
        /// GetParsedText.
        /// </summary>
        private static void Walk(Transform t, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            TMP_Dropdown d = t.GetComponent<TMP_Dropdown>();
            if (d != null)
            {
                sb.Append("  [" + d.captionText.text + " v]\n");
                if (!d.IsExpanded) return;
            }
            Toggle box = t.GetComponent<Toggle>();
            if (box != null) sb.Append(box.isOn ? "  [x]\n" : "  [ ]\n");
            Slider slider = t.GetComponent<Slider>();
            if (slider != null) sb.Append("  [slider " + slider.value.ToString("0.##", CultureInfo.InvariantCulture) + "]\n");
            TMP_Text text = t.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) sb.Append(text.GetParsedText()).Append('\n');
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), sb);
        }
    }
}
