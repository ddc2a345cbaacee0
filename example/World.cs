// The example's small game world: the game's data, kept to what the plug-in's jobs read.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Builds the game's singletons and prefabs from code: localized words, named music, biome
    /// environments, random events, locations with music, items, creatures, a trader, a bed, a
    /// guard stone with its ravens, the GUI parts, a camera and the player. Every prefab hangs
    /// under one inactive holder. ObjectDB and ZNetScene are filled while their objects are
    /// inactive and switched on afterwards, so their startup sees the full lists. Each Build
    /// reassigns or clears the static fields, so Host can build again after Stop.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// The only player's id. Beds placed by Host's `bed` command are owned by it.
        /// </summary>
        internal const long PlayerId = 42L;

        // Prefabs live under an inactive holder, so they never wake as live objects.
        private static Transform s_holder;
        /// <summary>
        /// Items by prefab name, filled by Item. Trophies are added as the creatures are made, so
        /// the ObjectDB filled afterwards lists them too. Build clears the map because each world
        /// makes new objects.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_items = new Dictionary<string, GameObject>();
        /// <summary>
        /// Shaders defined once per Build: s_piece for the statue and the raven, s_particle for the
        /// glow's particles.
        /// </summary>
        private static Shader s_piece, s_particle;

        // Named music: name, then its clip. Biome tracks carry the clip names the game gives them.
        private static readonly string[,] Music =
        {
            { "home", "HomeBase" }, { "night", "Night" },
            { "meadows", "Meadows(day)" }, { "blackforest", "Black Forest(day)" }, { "swamp", "Swamps" },
            { "mountain", "Mountains" }, { "mistlands", "Mistlands" }, { "sailing", "Sailing4" },
            { "boss_eikthyr", "Battle 1 - Eikthyr" }, { "boss_gdking", "Battle 2 - Elder" },
            { "boss_bonemass", "Boss 3 Bonemass" }, { "boss_queen_ambience", "Boss 6 Queen Ambience" },
            { "CombatEventL1", "ForestIsMovingLv1" }, { "CombatEventL2", "ForestIsMovingLv2" },
            { "CombatEventL3", "ForestIsMovingLv3" }, { "forestcrypt", "ForestCrypt" },
            { "frostcaves", "Mountains - Frost Caves" }, { "JotunInvasion", "JotunInvasion" },
            { "forestcrypthildir", "Black Forest - Smouldering Tomb" },
            { "location_greydwarfcamp", "Black Forest - Greydwarf Camp" }, { "haldor", "Black Forest - Haldor" },
        };

        /// <summary>
        /// Each biome's music name is a key of Music above; the biome plays it by morning, day and
        /// evening.
        /// </summary>
        private static readonly (Heightmap.Biome biome, string music)[] Biomes =
        {
            (Heightmap.Biome.Meadows, "meadows"), (Heightmap.Biome.BlackForest, "blackforest"),
            (Heightmap.Biome.Swamp, "swamp"), (Heightmap.Biome.Mountain, "mountain"),
            (Heightmap.Biome.Mistlands, "mistlands"), (Heightmap.Biome.Ocean, "sailing"),
        };

        // Creature, faction, and for a boss its event, defeat key and name token.
        private static readonly (string name, Character.Faction faction, string ev, string key, string token)[] Creatures =
        {
            ("Greydwarf", Character.Faction.ForestMonsters, "", "", "$enemy_greydwarf"),
            ("Troll", Character.Faction.ForestMonsters, "", "", "$enemy_troll"),
            ("Skeleton_Hildir", Character.Faction.Undead, "", "", "$enemy_skeletonhildir"),
            ("Leech", Character.Faction.Undead, "", "", "$enemy_leech"),
            ("Deer", Character.Faction.AnimalsVeg, "", "", "$enemy_deer"),
            ("Blob", Character.Faction.Undead, "", "", "$enemy_blob"),
            ("Eikthyr", Character.Faction.Boss, "boss_eikthyr", "defeated_eikthyr", "$enemy_eikthyr"),
            ("gd_king", Character.Faction.Boss, "boss_gdking", "defeated_gdking", "$enemy_gdking"),
            ("Bonemass", Character.Faction.Boss, "boss_bonemass", "defeated_bonemass", "$enemy_bonemass"),
        };

        /// <summary>Builds the game's objects; the plug-in is loaded before, as the loader does.</summary>
        internal static void Build()
        {
            s_holder = new GameObject("Prefabs").transform;
            s_holder.gameObject.SetActive(false);
            // Kept across scene loads; Host.Stop still destroys it as a root object.
            Object.DontDestroyOnLoad(s_holder.gameObject);
            s_items.Clear();
            // Each shader declares only the properties that Mat and GuardStone set: the main
            // texture, colours and emission.
            s_piece = Shader.Define("Custom/Piece").AddProperty("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture)
                .AddProperty("_Color", UnityEngine.Rendering.ShaderPropertyType.Color, Color.white)
                .AddProperty("_EmissionColor", UnityEngine.Rendering.ShaderPropertyType.Color, Color.black);
            s_particle = Shader.Define("Particles/Standard").AddProperty("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture)
                .AddProperty("_TintColor", UnityEngine.Rendering.ShaderPropertyType.Color, Color.white);
            foreach (var (word, text) in new[] { ("KEY_Use", "E"), ("biome_meadows", "Meadows"),
                ("biome_blackforest", "Black Forest"), ("biome_swamp", "Swamp"), ("biome_mountain", "Mountain"),
                ("biome_plains", "Plains"), ("biome_mistlands", "Mistlands"), ("biome_ashlands", "Ashlands"),
                ("biome_deepnorth", "Deep North"), ("biome_ocean", "Ocean"), ("enemy_eikthyr", "Eikthyr"),
                ("enemy_gdking", "The Elder"), ("enemy_bonemass", "Bonemass") })
            {
                // Words for text the game and the plug-in look up: the Use key shows as "E", along
                // with biome and boss names.
                Localization.instance.AddWord(word, text);
            }

            var game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            MusicMan mm = game.AddComponent<MusicMan>();
            for (int i = 0; i < Music.GetLength(0); i++)
            {
                // One clip per named music: the name is what `music`, environments and events
                // refer to, and the clip carries the track's display name.
                mm.m_music.Add(new MusicMan.NamedMusic { m_name = Music[i, 0], m_clips = new[] { Clip(Music[i, 1]) } });
            }
            EnvMan env = game.AddComponent<EnvMan>();
            env.m_environments.Add(new EnvSetup { m_name = "Clear" });
            env.m_environments.Add(new EnvSetup { m_name = "ThunderStorm" });
            // Crypt forces forestcrypt at every time of day, so `dungeon on` brings that music
            // whatever the hour.
            env.m_environments.Add(new EnvSetup { m_name = "Crypt", m_musicDay = "forestcrypt", m_musicNight = "forestcrypt",
                m_musicMorning = "forestcrypt", m_musicEvening = "forestcrypt" });
            foreach (var (biome, music) in Biomes)
            {
                var setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome, m_musicMorning = music,
                    m_musicDay = music, m_musicEvening = music, m_musicNight = "night" };
                // Each biome allows only the Clear environment.
                setup.m_environments.Add(new EnvEntry { m_environment = "Clear" });
                env.m_biomes.Add(setup);
            }
            RandEventSystem events = game.AddComponent<RandEventSystem>();
            events.m_events.Add(new RandomEvent { m_name = "boss_eikthyr", m_forceMusic = "boss_eikthyr" });
            events.m_events.Add(new RandomEvent { m_name = "boss_gdking", m_forceMusic = "boss_gdking" });
            events.m_events.Add(new RandomEvent { m_name = "boss_bonemass", m_forceMusic = "boss_bonemass" });
            // Events bound to a biome carry it; every event forces a music by its name in Music,
            // so army_eikthyr plays CombatEventL1.
            events.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_forceMusic = "CombatEventL1", m_biome = Heightmap.Biome.Meadows });
            events.m_events.Add(new RandomEvent { m_name = "hildir_raid1", m_forceMusic = "CombatEventL2", m_biome = Heightmap.Biome.BlackForest });
            events.m_events.Add(new RandomEvent { m_name = "army_seekers", m_forceMusic = "CombatEventL3", m_biome = Heightmap.Biome.Mistlands });
            events.m_events.Add(new RandomEvent { m_name = "JotunInvasion", m_forceMusic = "JotunInvasion", m_biome = Heightmap.Biome.DeepNorth });
            ZoneSystem zones = game.AddComponent<ZoneSystem>();
            // Two kinds of location music: GoblinCamp2 holds a MusicLocation emitter with its own
            // clip, while Greydwarf_camp1 names a track through a MusicVolume.
            zones.m_locations.Add(Location("GoblinCamp2", go =>
            {
                var emitter = new GameObject("music", typeof(MusicLocation));
                emitter.transform.SetParent(go.transform, false);
                emitter.AddComponent<AudioSource>().clip = Clip("Plains - Fuling Camp");
            }));
            zones.m_locations.Add(Location("Greydwarf_camp1", go =>
                go.AddComponent<MusicVolume>().m_musicName = "location_greydwarfcamp"));

            // The items, then the database that lists them.
            foreach (string name in new[] { "Stone", "SurtlingCore", "GreydwarfEye", "chest_hildir1", "HelmetHat1" })
            {
                Item(name);
            }
            var hammerTable = ScriptableObject.CreateInstance<PieceTable>();
            // The hammer's build table starts empty. The bed and the guard stone are added below,
            // and Host's `build` command looks for the totem in this table.
            Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;

            var prefabs = new List<GameObject>();
            foreach (var c in Creatures)
            {
                // Each creature also registers its trophy in s_items, before ObjectDB copies that
                // map.
                prefabs.Add(Creature(c.name, c.faction, c.ev, c.key, c.token));
            }
            GameObject hildir = Prefab("Hildir", typeof(Trader));
            Trader trader = hildir.GetComponent<Trader>();
            trader.m_name = "$npc_hildir";
            trader.m_items.Add(new Trader.TradeItem { m_prefab = s_items["HelmetHat1"].GetComponent<ItemDrop>() });
            // The trader sells the helmet and takes the chest, which sets the global key
            // "hildir1".
            trader.m_useItems.Add(new Trader.TraderUseItem { m_prefab = s_items["chest_hildir1"].GetComponent<ItemDrop>(), m_setsGlobalKey = "hildir1" });
            prefabs.Add(hildir);
            GameObject bed = Prefab("bed", typeof(ZNetView), typeof(Piece), typeof(Bed));
            bed.GetComponent<Piece>().m_name = "$piece_bed";
            prefabs.Add(bed);
            hammerTable.m_pieces.Add(bed);
            GameObject ward = GuardStone();
            prefabs.Add(ward);
            hammerTable.m_pieces.Add(ward);

            var dbObject = new GameObject("ObjectDB");
            // Components added to an inactive object don't wake until it is activated, so ObjectDB
            // and ZNetScene start only after their lists are complete.
            dbObject.SetActive(false);
            ObjectDB db = dbObject.AddComponent<ObjectDB>();
            db.m_items.AddRange(s_items.Values);
            var sceneObject = new GameObject("ZNetScene");
            sceneObject.SetActive(false);
            ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(prefabs);
            scene.m_prefabs.AddRange(s_items.Values);
            sceneObject.SetActive(true);
            dbObject.SetActive(true);

            Gui(game);
            var cam = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            // The tag lets Camera.main find this camera.
            cam.tag = "MainCamera";
            // The player is no networked object of the world, so `load` recreating the world keeps them.
            var player = new GameObject("Player", typeof(Player), typeof(PlayerController));
            // Host.Zone passes this collider to the trigger calls. It is centred 1 m up, at a
            // standing body's middle.
            player.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            player.GetComponent<Player>().SetPlayerID(PlayerId);
        }

        private static AudioClip Clip(string name)
        {
            // Silent clips 120 seconds long: stereo at 44100 Hz, so 5,292,000 samples per channel,
            // not streamed.
            return AudioClip.Create(name, 44100 * 120, 2, 44100, false);
        }

        /// <summary>
        /// Every prefab sits under the inactive holder, so none of them runs as a live object.
        /// </summary>
        private static GameObject Prefab(string name, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_holder, false);
            foreach (System.Type t in components)
            {
                go.AddComponent(t);
            }
            return go;
        }

        private static Sprite Icon(string name, Color color)
        {
            // A 32 by 32 texture, 1024 pixels, all in one colour, turned into a sprite with a
            // centred pivot.
            var tex = new Texture2D(32, 32) { name = name };
            var pixels = new Color32[32 * 32];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        private static GameObject Item(string name)
        {
            GameObject go = Prefab(name, typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The name token is "$item_" plus the name in lower case, so "SurtlingCore" gives
            // "$item_surtlingcore".
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_icons = new[] { Icon(name, new Color(0.6f, 0.5f, 0.3f)) };
            s_items[name] = go;
            return go;
        }

        private static GameObject Creature(string name, Character.Faction faction, string ev, string key, string token)
        {
            GameObject go = Prefab(name, typeof(ZNetView), typeof(Humanoid), typeof(BaseAI), typeof(CharacterDrop));
            // GetComponent<Character> finds the Humanoid added above.
            Character c = go.GetComponent<Character>();
            c.m_name = token;
            c.m_faction = faction;
            c.m_bossEvent = ev;
            c.m_defeatSetGlobalKey = key;
            // Each creature drops a trophy item named "Trophy" plus its own name, e.g.
            // "TrophyEikthyr".
            go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Item("Trophy" + name) });
            go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            return go;
        }

        private static ZoneSystem.ZoneLocation Location(string name, System.Action<GameObject> fill)
        {
            GameObject go = Prefab(name);
            fill(go);
            // The location refers to its prefab through a SoftReference and is looked up by the
            // same name.
            return new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new SoftReference<GameObject>(go) };
        }

        private static GameObject Child(GameObject parent, string name, params System.Type[] components)
        {
            // The object is created with its components and then parented, keeping its local
            // position.
            var go = new GameObject(name, components);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static Material Mat(string name, Shader shader, Color color)
        {
            // The colour goes only into an 8 by 8 (64 pixel) texture set as _MainTex; no material
            // colour is set.
            var m = new Material(shader) { name = name };
            var tex = new Texture2D(8, 8) { name = name + "_d" };
            var pixels = new Color32[64];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            m.SetTexture("_MainTex", tex);
            return m;
        }

        // The guard stone: statue, glow with its light and sparks, area marker, effects, guide point and ravens.
        private static GameObject GuardStone()
        {
            GameObject ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(PrivateArea));
            ward.GetComponent<Piece>().m_name = "$piece_guardstone";
            GameObject statue = Child(ward, "statue", typeof(MeshRenderer), typeof(CapsuleCollider));
            Material stone = Mat("Guardstone_mat", s_piece, new Color(0.5f, 0.45f, 0.3f));
            // Emission is switched on with a warm colour on the statue's material.
            stone.EnableKeyword("_EMISSION");
            stone.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.3f));
            statue.GetComponent<MeshRenderer>().sharedMaterial = stone;
            // Bounds of 1 by 2 by 1, centred 1 m up, the same extent as the 2 m capsule.
            statue.GetComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
            CapsuleCollider body = statue.GetComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            body.height = 2f;

            GameObject glow = Child(ward, "glow", typeof(Light));
            glow.GetComponent<Light>().color = new Color(1f, 0.7f, 0.2f);
            // Sparks and flare are children of the glow, so switching the glow on or off switches
            // them too.
            GameObject sparks = Child(glow, "sparks", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("Glow_spark", s_particle, Color.white);
            GameObject flare = Child(glow, "flare", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            flare.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("Glow_flare", s_particle, Color.white);

            PrivateArea area = ward.GetComponent<PrivateArea>();
            // The glow object, with its light and particles, serves as the ward's enabled effect.
            area.m_enabledEffect = glow;
            area.m_areaMarker = Child(ward, "AreaMarker", typeof(CircleProjector)).GetComponent<CircleProjector>();
            area.m_inRangeEffect = Child(ward, "InRange");
            // The activate and deactivate effects are empty prefabs under the holder.
            area.m_activateEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_guardstone_activate") } };
            area.m_deactivateEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_guardstone_deactivate") } };
            // The guide point holds the Ravens prefab.
            Child(ward, "GuidePoint", typeof(GuidePoint)).GetComponent<GuidePoint>().m_ravenPrefab = Ravens();
            return ward;
        }

        // Hugin: a visual with a skinned mesh, an animator and a collider, and an exclamation mark.
        private static GameObject Ravens()
        {
            GameObject ravens = Prefab("Ravens");
            GameObject hugin = Child(ravens, "Hugin", typeof(Raven));
            GameObject visual = Child(hugin, "visual", typeof(SkinnedMeshRenderer), typeof(Animator), typeof(SphereCollider));
            visual.GetComponent<SphereCollider>().radius = 0.4f;
            var smr = visual.GetComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = RavenMesh(visual.transform, smr);
            smr.sharedMaterial = Mat("raven_mat", s_piece, new Color(0.1f, 0.1f, 0.12f));
            Raven raven = hugin.GetComponent<Raven>();
            raven.m_visual = visual;
            // The exclamation mark is an empty child of the visual.
            raven.m_exclamation = Child(visual, "exclamation");
            return ravens;
        }

        // A small bird: a box skinned to a hip and a neck bone, with a harness over its chest.
        private static Mesh RavenMesh(Transform root, SkinnedMeshRenderer smr)
        {
            // Bone 0 is the hip. Bone 1 is the neck, 0.3 m up and 0.1 m forward of the hip.
            Transform hip = Child(root.gameObject, "Hip").transform;
            Transform neck = Child(hip.gameObject, "Neck").transform;
            neck.localPosition = new Vector3(0f, 0.3f, 0.1f);
            smr.bones = new[] { hip, neck };
            var mesh = new Mesh { name = "raven" };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            var w = new List<BoneWeight>();
            for (int i = 0; i < 8; i++)
            {
                // Eight box corners come from the bits of i: bit 0 picks x of ±0.15, bit 1 picks y
                // of 0 or 0.4, bit 2 picks z of ±0.15. For i = 6 this gives (-0.15, 0.4, 0.15).
                // Top corners are weighted to the neck, bottom corners to the hip.
                v.Add(new Vector3((i & 1) * 0.3f - 0.15f, (i >> 1 & 1) * 0.4f, (i >> 2 & 1) * 0.3f - 0.15f));
                uv.Add(new Vector2((i & 1) * 0.5f, (i >> 1 & 1) * 0.5f));
                w.Add(new BoneWeight { boneIndex0 = (i >> 1 & 1), weight0 = 1f });
            }
            // Six faces of four corners each. Each quad is split into the triangles (a, b, c) and
            // (a, c, d), giving 36 indices.
            int[] faces = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            for (int f = 0; f < 24; f += 4)
            {
                tris.AddRange(new[] { faces[f], faces[f + 1], faces[f + 2], faces[f], faces[f + 2], faces[f + 3] });
            }
            // A chest plate on the hip, and just in front of it the harness, drawn from the harness's part of the texture.
            for (int q = 0; q < 2; q++)
            {
                int at = v.Count;
                for (int i = 0; i < 4; i++)
                {
                    // Quads 0.2 m square spanning y 0.05 to 0.25, at z 0.16 and then 0.18, just in
                    // front of the box's face at z 0.15.
                    v.Add(new Vector3((i & 1) * 0.2f - 0.1f, (i >> 1) * 0.2f + 0.05f, 0.16f + q * 0.02f));
                    // All four corners of a quad share one UV point, so each quad shows a single
                    // texel's colour.
                    uv.Add(q == 0 ? new Vector2(0.25f, 0.25f) : new Vector2(0.9f, 0.3f));
                    // Bone index 0 is left as it is, so both quads follow the hip.
                    w.Add(new BoneWeight { weight0 = 1f });
                }
                tris.AddRange(new[] { at, at + 2, at + 3, at, at + 3, at + 1 });
            }
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.boneWeights = w.ToArray();
            // The hip binds at identity; the neck's bind pose maps the root's space into the
            // neck's local space.
            mesh.bindposes = new[] { Matrix4x4.identity, neck.worldToLocalMatrix * root.localToWorldMatrix };
            // Normals point outward from a centre 0.2 m up, which gives rounded shading rather
            // than flat faces.
            mesh.normals = v.ConvertAll(p => (p - new Vector3(0f, 0.2f, 0f)).normalized).ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static GameObject Rect(GameObject parent, string name, Vector2 size, params System.Type[] components)
        {
            // RectTransform comes first, so the object is created with it instead of a plain
            // Transform.
            var list = new List<System.Type> { typeof(RectTransform) };
            list.AddRange(components);
            GameObject go = Child(parent, name, list.ToArray());
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        private static TMP_Text Text(GameObject parent, string name, string text)
        {
            // Every text is a 200 by 30 TextMeshPro UI text at size 20.
            TMP_Text t = Rect(parent, name, new Vector2(200f, 30f), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            t.text = text;
            t.fontSize = 20f;
            return t;
        }

        // The inventory window under its canvas, the settings sheet, the hotbar, the map and the UI events.
        private static void Gui(GameObject game)
        {
            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            // The inventory screen and the hud live under the canvas, while the RecipeElement,
            // Settings and HotkeyElement templates sit under the inactive holder.
            GameObject inv = Rect(canvas, "Inventory_screen", new Vector2(1920f, 1080f), typeof(InventoryGui));
            InventoryGui ig = inv.GetComponent<InventoryGui>();
            GameObject crafting = Rect(inv, "Crafting", new Vector2(600f, 700f));
            Rect(crafting, "bkg", new Vector2(600f, 700f), typeof(Image)).GetComponent<Image>().sprite = Icon("crafting_panel_bkg", new Color(0.35f, 0.25f, 0.15f));
            ig.m_crafting = (RectTransform)crafting.transform;
            ig.m_craftingStationName = Text(crafting, "StationName", "Workbench");
            ig.m_recipeName = Text(crafting, "RecipeName", "Recipe");
            ig.m_recipeDecription = Text(crafting, "RecipeDescription", "Description");
            GameObject element = Rect(s_holder.gameObject, "RecipeElement", new Vector2(300f, 30f), typeof(Image), typeof(Button));
            Text(element, "name", "Recipe");
            Rect(element, "selected", new Vector2(300f, 30f), typeof(Image));
            ig.m_recipeElementPrefab = element;

            GameObject settings = Rect(s_holder.gameObject, "Settings", new Vector2(800f, 600f));
            GameObject toggle = Rect(settings, "Toggle", new Vector2(28f, 28f), typeof(Image), typeof(Toggle));
            // The checkmark is the toggle's graphic, shown while the toggle is on.
            toggle.GetComponent<Toggle>().graphic = Rect(toggle, "Checkmark", new Vector2(24f, 24f), typeof(Image)).GetComponent<Image>();
            GameObject drop = Rect(settings, "Dropdown", new Vector2(180f, 34f), typeof(Image), typeof(TMP_Dropdown));
            TMP_Dropdown dd = drop.GetComponent<TMP_Dropdown>();
            dd.captionText = Text(drop, "Label", "");
            GameObject template = Rect(drop, "Template", new Vector2(180f, 150f));
            GameObject item = Rect(template, "Item", new Vector2(180f, 30f), typeof(Toggle));
            dd.itemText = Text(item, "Item Label", "");
            dd.template = (RectTransform)template.transform;
            // The template stays inactive; the dropdown builds its list from it when it opens.
            template.SetActive(false);
            GameObject slider = Rect(settings, "Slider", new Vector2(180f, 20f), typeof(Slider));
            Slider sl = slider.GetComponent<Slider>();
            // The slider's range is 0 to 1.
            sl.minValue = 0f;
            sl.maxValue = 1f;
            GameObject menu = new GameObject("Menu", typeof(Menu));
            // The menu holds the settings sheet as its prefab.
            menu.GetComponent<Menu>().m_settingsPrefab = settings;
            game.AddComponent<StoreGui>();

            GameObject hud = Rect(canvas, "hud", new Vector2(1920f, 1080f), typeof(Hud));
            GameObject bar = Rect(hud, "HotKeyBar", new Vector2(600f, 70f), typeof(HotkeyBar));
            GameObject slot = Rect(s_holder.gameObject, "HotkeyElement", new Vector2(70f, 70f));
            Rect(slot, "bkg", new Vector2(70f, 70f), typeof(Image)).GetComponent<Image>().sprite = Icon("slot_bkg", new Color(0.2f, 0.2f, 0.2f));
            bar.GetComponent<HotkeyBar>().m_elementPrefab = slot;

            Minimap map = game.AddComponent<Minimap>();
            // Icon1 pins, the type used by Host's `pin` and `zone`, show a white house icon.
            map.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Icon1, m_icon = Icon("mapicon_house", Color.white) });
            // This object supplies the EventSystem.current that Host's click and pick commands
            // pass to each pointer event.
            new GameObject("EventSystem", typeof(EventSystem));
        }
    }
}
