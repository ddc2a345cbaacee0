/*
 * Filters the game's own music and plays the mod's own combat and home tracks on two separate
 * channels. Each Update builds a per-world track catalog in small steps, reads the active raid and
 * works out where the player stands (home totem, bare home, biome mode). It then decides whether
 * the combat channel and the ambient channel should play, and ticks both channels' fades.
 * LateUpdate mutes or fades the game's music source from the biome mode, the filter options and
 * whether the combat channel is playing. Config lists are re-parsed only when their raw text
 * changes, and most lookups are cached until their inputs change.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TALTATO.TotemOfSongs
{
    /// <summary>
    /// The MonoBehaviour that owns all per-frame music logic; Unity drives it through Awake,
    /// Update, LateUpdate and OnDestroy, and other classes reach it through the static Instance.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "taltato.totemofsongs";
        public const string NAME = "TotemOfSongs";
        public const string VERSION = "1.2.0";

        /// <summary>
        /// Gates the whole mute chain in LateUpdateCore; when false every game track passes
        /// unchanged.
        /// </summary>
        private ConfigEntry<bool> _filterOn;
        private ConfigEntry<bool> _dungeonFightsOnly;
        private ConfigEntry<string> _stormEnvs;
        private ConfigEntry<string> _sailKeep;
        /// <summary>
        /// The Raw string fields hold the config text last parsed, so each list is re-parsed only
        /// when its entry's value changes.
        /// </summary>
        private string _sailKeptRaw;

        private ConfigEntry<string> _keywords;
        private string _keysRaw;
        /// <summary>
        /// Written in LateUpdateCore and read by UpdateAmbient in the next Update: while allowed
        /// game music is audibly playing, no ambient home track starts.
        /// </summary>
        private bool _mainAllowed;

        private ConfigEntry<bool> _usePoolUnlocked;
        private ConfigEntry<bool> _usePoolBiome;
        private ConfigEntry<bool> _raidForceHildir;
        private ConfigEntry<bool> _raidForceMistlands;
        private ConfigEntry<string> _raidOwnMusic;
        private ConfigEntry<int> _unbeatenWeight;
        private ConfigEntry<string> _neverGeneric;
        private ConfigEntry<bool> _ostOn;
        private ConfigEntry<bool> _useHildir;
        private ConfigEntry<bool> _useBoss;
        private ConfigEntry<bool> _useGenericBosses;
        private ConfigEntry<bool> _skipForced;
        private ConfigEntry<int> _minEnemies;
        private ConfigEntry<string> _minPerBiome;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _stopDelay;
        private ConfigEntry<float> _fadeIn;
        private ConfigEntry<float> _fadeOut;
        private ConfigEntry<string> _noOstBiomes;
        private ConfigEntry<string> _genericBosses;
        private ConfigEntry<string> _hugeEnemies;
        private string _hugeRaw;
        private ConfigEntry<string> _excludedEnemies;
        private ConfigEntry<string> _hugeRetire;
        private ConfigEntry<bool> _raidOst;
        private ConfigEntry<int> _dungeonMin;
        private ConfigEntry<string> _dungeonStrong;
        private ConfigEntry<string> _hildirBosses;
        private string _excludedRaw;
        private ConfigEntry<bool> _homeOn;
        private ConfigEntry<bool> _bareHomeOn;
        private ConfigEntry<bool> _askSoundtrack;
        private ConfigEntry<string> _hostileBiomes;
        private ConfigEntry<string> _homeAllDayBiomes;
        /// <summary>
        /// One entry per biome in OstCatalog.BiomeOrder, filled in Awake; ModeOf treats any biome
        /// without an entry as Silent.
        /// </summary>
        private readonly Dictionary<Heightmap.Biome, ConfigEntry<BiomeMode>> _modes =
            new Dictionary<Heightmap.Biome, ConfigEntry<BiomeMode>>();
        /// <summary>
        /// _ost carries the combat soundtrack and _amb the home or night ambience; both are ticked
        /// at the end of every Update, and PlayOst stops _amb at once so the two never overlap.
        /// </summary>
        private readonly Channel _ost = new Channel();
        private readonly Channel _amb = new Channel();
        /// <summary>
        /// Volume factor for the game's own music source, 1 untouched and 0 muted; LateUpdateCore
        /// moves it by half a unit per second, so a full fade takes two seconds.
        /// </summary>
        private float _mainFade = 1f;
        /// <summary>
        /// Keys already warned about by LogOnce; a repeating exception is logged only the first
        /// time.
        /// </summary>
        private readonly HashSet<string> _loggedErrors = new HashSet<string>();
        /// <summary>
        /// Cached ambient key strings ("pick:" plus an entry id, "home:" plus a biome), so
        /// UpdateAmbient compares keys without building new strings each frame.
        /// </summary>
        private readonly Dictionary<string, string> _pickKeys =
            new Dictionary<string, string>();
        private readonly Dictionary<Heightmap.Biome, string> _homeKeys =
            new Dictionary<Heightmap.Biome, string>();
        /// <summary>
        /// Time the home totem was last found playing; starting at -100 keeps HomeTotem's 5 s
        /// window closed until a totem is really found.
        /// </summary>
        private float _lastAtHome = -100f;
        /// <summary>
        /// Recomputed by UpdatePlace every Update; true means game music is muted here unless a
        /// later rule in LateUpdateCore lets it through.
        /// </summary>
        private bool _quietHere = true;
        private BiomeMode _modeHere = BiomeMode.Silent;
        /// <summary>
        /// Time at which AskSoundtrack opens its window; a negative value means nothing is
        /// scheduled.
        /// </summary>
        private float _askAt = -1f;
        /// <summary>
        /// Set by the music menu: -1 follows the real time of day, 0 previews the day track and 1
        /// the night track.
        /// </summary>
        internal int PreviewSide = -1;
        private ConfigEntry<float> _totemHold;
        private ConfigEntry<float> _totemRadius;
        private ConfigEntry<bool> _oneTotemOn;
        /// <summary>
        /// Assigned at the end of Awake; totem, menu and catalog code reach config values and
        /// helpers through it.
        /// </summary>
        internal static Plugin Instance;
        private OstCatalog _catalog;
        /// <summary>
        /// Seconds of calm while the OST plays; reset whenever the player is targeted, enemies are
        /// counted or a raid runs, and the OST stops once it reaches StopDelay.
        /// </summary>
        private float _calmTimer;
        /// <summary>
        /// Prefab hash to cleaned prefab name, filled lazily by CreatureName.
        /// </summary>
        private readonly Dictionary<int, string> _creatureNames =
            new Dictionary<int, string>();
        /// <summary>
        /// Creature prefab to the bosses whose defeat retires it from HugeEnemies, built from
        /// HugeRetiredAfterBoss by IsRetired.
        /// </summary>
        private readonly Dictionary<string, List<string>> _retireMap =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _strong =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hildir miniboss prefab to its chest key, built from HildirBosses by HildirBossTrack.
        /// </summary>
        private readonly Dictionary<string, string> _hildirBossChest =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Biome value, as int, to its MinEnemies override, built by MinEnemiesFor.
        /// </summary>
        private readonly Dictionary<int, int> _minPerBiomeMap =
            new Dictionary<int, int>();

        private const bool DebugLogs = false;

        /// <summary>
        /// Binds every config entry before anything reads them, then creates an empty catalog and
        /// applies the Harmony patches; Update relies on all entries being bound.
        /// </summary>
        private void Awake()
        {
            _filterOn = Config.Bind("Filter", "Enabled", true,
                "Mute game music except the allowed cases.");
            _dungeonFightsOnly = Config.Bind("Filter", "DungeonMusicOnlyInFights", true,
                "Mute dungeon music; it plays only in fights (DungeonMinEnemies or DungeonStrongEnemies). Boss music inside dungeons is kept.");
            _sailKeep = Config.Bind("Filter", "SailingAlwaysOn", "sailing_ashlands",
                "Sailing music (track names) that always plays, whatever the Ocean's mode.");
            _stormEnvs = Config.Bind("Filter", "StormEnvironments", "storm,thunder",
                "Weather names (contains, case-insensitive) that count as a storm, for the Dramatic mode.");
            _keywords = Config.Bind("Filter", "AllowedMusic",
                "boss_,sailing,location_,plainstower,haldor,hildir,bogwitch,jotuninvasion",
                "Comma-separated, case-insensitive. Game music whose track name or clip name contains one of these is not muted.");

            _ostOn = Config.Bind("CombatOST", "Enabled", true,
                "Play a random OST when targeted by enough hostile creatures.");
            _minEnemies = Config.Bind("CombatOST", "MinEnemies", 3,
                "Hostile alerted creatures on you needed to start the OST, for biomes not in MinEnemiesPerBiome.");
            _minPerBiome = Config.Bind("CombatOST", "MinEnemiesPerBiome",
                "BlackForest:6,Swamp:5,Mountain:4,Plains:6,Mistlands:4,AshLands:8,DeepNorth:4",
                "Per-biome MinEnemies, as Biome:count pairs.");
            _hugeEnemies = Config.Bind("CombatOST", "HugeEnemies",
                "Bjorn,Unbjorn,Troll,Abomination,StoneGolem,Lox,GoblinBrute,Gjall,Morgen,FallenValkyrie,Serpent,BonemawSerpent",
                "Creature prefab names that start the OST on their own, regardless of MinEnemies.");
            _hugeRetire = Config.Bind("CombatOST", "HugeRetiredAfterBoss",
                "Bonemass:Troll,Bjorn;SeekerQueen:Abomination,StoneGolem;Fader:Lox,GoblinBrute",
                "Boss:creatures pairs separated by ';'. Once the boss is defeated those creatures stop counting as HugeEnemies (they still count as normal enemies).");
            _raidOst = Config.Bind("CombatOST", "RaidOST", true,
                "Raid remix: during a raid play this mod's combat music (RaidForceHildir, RaidForceMistlands, RaidOwnMusic, else a random pick). Off: the game's raid music plays, and no combat music starts during a raid. Set from a Totem of Songs.");
            _excludedEnemies = Config.Bind("CombatOST", "ExcludedEnemies",
                "Leech,Bat,Deathsquito,SeekerBrood,Charred_Twitcher,Volture,Skug",
                "Creature prefab names never counted for MinEnemies.");
            _dungeonMin = Config.Bind("CombatOST", "DungeonMinEnemies", 3,
                "Enemies needed to start the music inside dungeons.");
            _dungeonStrong = Config.Bind("CombatOST", "DungeonStrongEnemies",
                "Fenring_Cultist,SeekerBrute,Morgen",
                "Creature prefabs that start the music inside dungeons on their own.");
            _hildirBosses = Config.Bind("CombatOST", "HildirBosses",
                "Skeleton_Hildir:chest_hildir1;Fenring_Cultist_Hildir:chest_hildir2;GoblinShaman_Hildir,GoblinBrute_Hildir:chest_hildir3",
                "Hildir minibosses per chest ('boss,boss:chest' separated by ';'). Fighting them plays the original track of their dungeon.");
            _range = Config.Bind("CombatOST", "Range", 30f,
                "Radius (m) used to count creatures.");
            _stopDelay = Config.Bind("CombatOST", "StopDelay", 6f,
                "Seconds without being targeted before the OST fades out.");
            _fadeIn = Config.Bind("CombatOST", "FadeIn", 1.5f, "Fade-in seconds.");
            _fadeOut = Config.Bind("CombatOST", "FadeOut", 4f, "Fade-out seconds.");
            _usePoolBiome = Config.Bind("CombatOST", "PoolBiome", true,
                "BiomeCombatMusic of the current biome. Weighs UnbeatenBiomeWeight while its boss is alive.");
            _unbeatenWeight = Config.Bind("CombatOST", "UnbeatenBiomeWeight", 2,
                "Pick weight of the current biome's tracks while its boss is alive (other pools weigh 1).");
            _usePoolUnlocked = Config.Bind("CombatOST", "PoolUnlockedBiomes", true,
                "BiomeCombatMusic of every biome whose boss is defeated, usable in any biome.");
            _neverGeneric = Config.Bind("CombatOST", "NeverGenericBiomes", "Mistlands",
                "Biomes whose tracks never join the generic pool, even after the boss is defeated.");
            _useHildir = Config.Bind("CombatOST", "PoolHildir", true,
                "Hildir quest dungeon music, only for quests completed (chest returned).");
            _useBoss = Config.Bind("CombatOST", "PoolBosses", false,
                "Music of every defeated boss (except GenericBosses) as a generic pick, usable in any biome.");
            _useGenericBosses = Config.Bind("CombatOST", "PoolGenericBosses", true,
                "Music of the GenericBosses (Eikthyr by default) as a generic pick, once defeated.");
            _genericBosses = Config.Bind("CombatOST", "GenericBosses", "Eikthyr",
                "Boss prefabs whose music is a generic pick in every biome (still needs the boss defeated), instead of a biome pick.");
            _noOstBiomes = Config.Bind("CombatOST", "NoOstBiomes", "Meadows",
                "Biomes where the OST does not start (except for HugeEnemies). An OST started elsewhere keeps playing until the fight ends.");
            _raidForceHildir = Config.Bind("CombatOST", "RaidForceHildir", true,
                "Hildir raids play their quest track.");
            _raidForceMistlands = Config.Bind("CombatOST", "RaidForceMistlands", true,
                "Mistlands raids play the Mistlands night track.");
            _raidOwnMusic = Config.Bind("CombatOST", "RaidOwnMusic", "JotunInvasion",
                "Raids whose own music (track names) plays as their combat OST, instead of a random pick.");
            _skipForced = Config.Bind("CombatOST", "SkipDuringBossOrRaid", true,
                "Don't start while boss or raid music is already playing.");

            _homeOn = Config.Bind("BiomeMusic", "HomeMusic", true,
                "Play the music of a Totem of Songs that is on, within its Volume (set on the totem); a home totem also in the whole TALTATO_LocationIntro home zone it stands in. What plays is set on the totem. Without a totem, see HomeWithoutTotem. Off: you never hear home music.");
            _bareHomeOn = Config.Bind("BiomeMusic", "HomeWithoutTotem", true,
                "At home without a Totem of Songs: where the game plays its home music (resting in a shelter in your base), and anywhere in your TALTATO_LocationIntro home zone. What plays follows the biome's mode: Vanilla plays the game's home theme, Silent and CreepyMix the biome's theme, SilentNight the home theme by day and nothing at night, SilentDay nothing by day and the home theme at night, Dramatic the home theme by day and nothing at night or in storms. A totem that is off keeps its home quiet. Off: without a totem only the game's own home music plays, when the biome's mode lets it.");
            foreach (Heightmap.Biome b in OstCatalog.BiomeOrder)
            {
                // The default comes from Modes.Remixed; a stored CreepyMix for a biome that does
                // not allow it is rewritten to its clamped mode, so the config file shows the mode
                // that really applies.
                _modes[b] = Config.Bind("Biomes", b.ToString(), Modes.Remixed(b), ModeHelp(b));
                if (_modes[b].Value == BiomeMode.CreepyMix &&
                    Modes.Clamp(b, BiomeMode.CreepyMix) != BiomeMode.CreepyMix)
                {
                    _modes[b].Value = Modes.Clamp(b, BiomeMode.CreepyMix);
                }
            }
            _askSoundtrack = Config.Bind("Biomes", "AskSoundtrack", true,
                "Open the 'Select your soundtrack' window the next time you enter a world. Turns itself off after a choice.");
            _totemHold = Config.Bind("Totem", "HoldTime", 0.5f,
                "Seconds to hold Use on a Totem of Songs to open the music menu. A shorter press turns it on or off. 0 turns the menu off.");
            _totemRadius = Config.Bind("Totem", "Radius", 30f,
                "Meters around a Totem of Songs where your own bed makes it your home totem when you build it, and lets you change a home totem's music. Anyone can change a standard totem. How far a totem plays is its Volume, set on the totem.");
            _oneTotemOn = Config.Bind("Totem", "OneOnPerArea", true,
                "Turning on, building or turning up a standard Totem of Songs turns off the other standard totems whose Volume overlaps its own. Stops two totems playing over each other. The home totem is never turned off: within its Volume it plays over the others.");
            _hostileBiomes = Config.Bind("BiomeMusic", "HostileBiomes", "",
                "Automatic home music in these biomes plays the theme of another biome whose boss is defeated, instead of the biome's own. Empty: every biome plays its own theme.");
            _homeAllDayBiomes = Config.Bind("BiomeMusic", "HomeAllDayBiomes", "Mistlands",
                "At home without a Totem of Songs (HomeWithoutTotem) in these biomes, the home music plays day and night whatever the biome's mode; storms still stop Dramatic. A totem always follows its own Plays setting.");
            // These three values are read once here and copied into static OstCatalog fields, so
            // later edits of the entries do not reach the catalog during this session.
            OstCatalog.MistNightMusic = Config.Bind("BiomeMusic", "MistlandsNightMusic",
                "boss_queen_ambience",
                "Track played outside home at night in the Mistlands with Creepy mix, and in Mistlands raids (RaidForceMistlands).").Value;
            // The current static value serves as the default, so the catalog's built-in table is
            // what a new config file receives.
            OstCatalog.BiomeCombatMusic = Config.Bind("CombatOST", "BiomeCombatMusic",
                OstCatalog.BiomeCombatMusic,
                "Combat tracks per biome (dungeon, raid level, substitutes), as Biome:track1,track2 separated by ';'. '@Prefab' = music of that location.").Value;
            OstCatalog.HildirMusic = Config.Bind("CombatOST", "HildirMusic",
                "chest_hildir1:forestcrypthildir;chest_hildir2:frostcaveshildir;chest_hildir3:plainstower",
                "Hildir quest music, as chest:track separated by ';'. Unlocked when the chest is returned.").Value;
            DropOrphan("Debug", "LogTotemMaterials");

            // Update replaces this catalog with a begun one whenever IsFor rejects the current
            // ZoneSystem.
            _catalog = new OstCatalog(s => Logger.LogWarning(s));
            Instance = this;
            Harmony harmony = new Harmony(GUID);
            try
            {
                // If any patch throws, UnpatchSelf removes the ones already applied so no
                // half-patched state remains; the music logic in this class keeps running either
                // way.
                harmony.PatchAll(typeof(Plugin).Assembly);
            }
            catch (Exception e)
            {
                harmony.UnpatchSelf();
                Logger.LogWarning("Music menu and Totem of Songs off, patches failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs the per-frame pipeline in a fixed order: menu input, catalog build, zone hook,
        /// soundtrack prompt, raid lookup, place, OST decision, ambient decision, then channel
        /// ticks. Each stage has its own try, so a failure is logged once and only switches that
        /// stage off for the frame.
        /// </summary>
        private void Update()
        {
            try
            {
                TotemHold.Update();
                MusicMenu.Update();
            }
            catch (Exception e)
            {
                // A throwing menu is closed so it cannot stay open in a broken state.
                MusicMenu.Close();
                LogOnce("menu", e);
            }
            MusicMan mm = MusicMan.instance;
            // Every later stage uses these singletons; before a world is loaded only the menu
            // stage runs.
            if (mm == null || ZoneSystem.instance == null || ZNetScene.instance == null ||
                EnvMan.instance == null || RandEventSystem.instance == null)
            {
                return;
            }
            if (!_catalog.IsFor(ZoneSystem.instance))
            {
                // Rebuilt from scratch only when a different world is loaded
                _ost.StopNow();
                // Both channels stop without a fade, so no track from the previous world carries
                // over.
                _amb.StopNow();
                _catalog = new OstCatalog(s => Logger.LogWarning(s));
                _catalog.Begin(ZoneSystem.instance);
            }
            if (!_catalog.Done && Player.m_localPlayer != null)
            {
                // The scan runs through Update with a per Update budget, not inside the catalog getter.
                try
                {
                    _catalog.Step(8);
                }
                catch (Exception e)
                {
                    // A failed scan is marked done so Step is not called again for this world.
                    _catalog.Done = true;
                    LogOnce("catalog", e);
                }
                if (_catalog.Done)
                {
                    try
                    {
                        // Totem.Refresh runs once per world, right after the scan completes.
                        Totem.Refresh();
                    }
                    catch (Exception e)
                    {
                        LogOnce("totem refresh", e);
                    }
                }
            }
            if (!s_liHooked && Player.m_localPlayer != null)
            {
                // Tried once a player exists; HookLocationIntro sets its static flag first, so it
                // runs once per process whether it succeeds or not.
                HookLocationIntro();
            }
            try
            {
                AskSoundtrack();
            }
            catch (Exception e)
            {
                // A failing prompt turns its option off for good instead of failing again every
                // frame.
                _askSoundtrack.Value = false;
                LogOnce("soundtrack", e);
            }
            try
            {
                // Read by UpdateOst in this Update and by LateUpdateCore after it.
                _raid = ActiveRaid();
            }
            catch (Exception e)
            {
                _raid = null;
                LogOnce("raid", e);
            }
            // Must run before UpdateAmbient and LateUpdateCore, which read _home, _bare, _modeHere
            // and _quietHere set here.
            UpdatePlace();
            try
            {
                UpdateOst(mm);
            }
            catch (Exception e)
            {
                // Only Want is cleared on failure; Tick below still runs for the channel.
                _ost.Want = false;
                LogOnce("ost", e);
            }
            try
            {
                UpdateAmbient();
            }
            catch (Exception e)
            {
                _amb.Want = false;
                LogOnce("ambient", e);
            }
            // Combat fades use the configured times; the ambient channel always fades in over 3 s.
            _ost.Tick(mm, _fadeIn.Value, _fadeOut.Value);
            // Different fade timing during menu interactions
            _amb.Tick(mm, 3f, MusicMenu.IsOpen ? 1f : 3f);
        }

        /// <summary>
        /// Unity runs LateUpdate after every Update of the frame, so the mute and volume written
        /// here are the last change to the source before it plays.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                LateUpdateCore();
            }
            catch (Exception e)
            {
                LogOnce("filter", e);
            }
        }

        private void LateUpdateCore()
        {
            MusicMan mm = MusicMan.instance;
            AudioSource source = Refl.MusicSource(mm);
            if (source == null)
            {
                return;
            }
            // The branches below run in priority order: filter off, sailing, a loud place, raid
            // music without remix, Hildir quest tracks, interiors, then the AllowedMusic keywords.
            // So sailing music is judged by the Ocean's mode even while standing in another biome,
            // and a loud place lets everything through before Hildir tracks are checked.
            string musicName = Refl.CurrentMusicName(mm);
            bool allow;
            if (!_filterOn.Value)
            {
                allow = true;
            }
            else if (musicName.StartsWith("sailing", StringComparison.Ordinal))
            {
                // SailingAlwaysOn names pass whatever the mode; other sailing tracks play only
                // when the Ocean's mode is not quiet outdoors.
                allow = SailingKept(musicName) || !Quiet(ModeOf(Heightmap.Biome.Ocean), false);
            }
            else if (!_quietHere)
            {
                allow = true;
            }
            else if (!_raidOst.Value && _raid != null && musicName == _raid.m_forceMusic)
            {
                // With the raid remix off, the game's own raid track is let through; UpdateOst
                // then keeps the combat channel silent during the raid.
                allow = true;
            }
            else if (_catalog.HildirMusicNames.Contains(musicName))
            {
                // The game's playback of Hildir quest music is muted in quiet places;
                // HildirBossTrack plays that music on the combat channel during the miniboss
                // fights.
                allow = false;
            }
            else if (InInterior())
            {
                // With DungeonMusicOnlyInFights, only boss_ tracks pass underground; otherwise all
                // interior music passes. Dungeon fight music comes from StartDungeonOst instead.
                allow = !_dungeonFightsOnly.Value || musicName.StartsWith("boss_", StringComparison.Ordinal);
            }
            else
            {
                allow = AllowedTrack(musicName, source.clip);
            }
            // Allowed game music that is actually sounding blocks the ambient channel in the next
            // UpdateAmbient.
            _mainAllowed = allow && source.isPlaying && source.clip != null;
            // stay means the game music should go silent: either it is not allowed, or the combat
            // channel is playing over it.
            bool stay = !allow || _ost.Playing;
            if (source.clip != _mainClip)
            {
                _mainClip = source.clip;
                // A new clip that must stay quiet snaps the fade to 0, so it is muted from its
                // first frame instead of fading down from full volume.
                if (stay)
                {
                    _mainFade = 0f;
                }
            }
            // Example: at 60 fps each frame moves the fade by 1/120, so going from 1 to 0 takes
            // two seconds.
            _mainFade = Mathf.MoveTowards(_mainFade, stay ? 0f : 1f, Time.deltaTime / 2f);
            bool silent = _mainFade <= 0f;
            if (source.mute != silent)
            {
                source.mute = silent;
            }
            if (!silent && _mainFade < 1f && source.isPlaying)
            {
                // A partial fade scales the volume the source holds at this point of the frame, so
                // the game's music ramps in or out with _mainFade.
                source.volume *= _mainFade;
            }
        }

        /// <summary>
        /// _mainClip is the last game clip seen; the _allow fields hold AllowedTrack's last inputs
        /// and answer.
        /// </summary>
        private AudioClip _mainClip;
        private string _allowMusic;
        private string _allowRaw;
        private AudioClip _allowClip;
        private bool _allowTrack;

        /// <summary>
        /// Keyword test cached on the last track name, clip and keyword text; any change of the
        /// three re-runs Matches on the track name and then on the clip's name.
        /// </summary>
        private bool AllowedTrack(string musicName, AudioClip clip)
        {
            if (musicName == _allowMusic && clip == _allowClip && _allowRaw == _keywords.Value)
            {
                return _allowTrack;
            }
            _allowMusic = musicName;
            _allowClip = clip;
            _allowRaw = _keywords.Value;
            _allowTrack = Matches(musicName) || Matches(clip != null ? clip.name : "");
            return _allowTrack;
        }

        private void LogOnce(string where, Exception e)
        {
            // The key joins stage, exception type and message, so one failure repeating every
            // frame logs one warning, while a new message logs again.
            if (_loggedErrors.Add(where + e.GetType().Name + e.Message))
            {
                Logger.LogWarning("[" + where + "] " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Closes the menu and unmutes the game's source so music is not left silenced after the
        /// plugin is destroyed; errors here are ignored.
        /// </summary>
        private void OnDestroy()
        {
            MusicMenu.Close();
            MusicMan mm = MusicMan.instance;
            try
            {
                AudioSource source = Refl.MusicSource(mm);
                if (source != null)
                {
                    source.mute = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Key of what the ambient channel was last asked to play; null when it wants nothing.
        /// </summary>
        private string _ambKey;

        // Biome keys repeat every frame; cache the string (and its allocations) per key.
        private static string AmbKey<T>(Dictionary<T, string> keys, string prefix, T k)
        {
            string s;
            if (!keys.TryGetValue(k, out s))
            {
                keys[k] = s = prefix + k;
            }
            return s;
        }

        /// <summary>
        /// Chooses one ambient key for this frame, or none: a home totem's pick or biome theme, a
        /// bare home theme, or the Mistlands night track. Nothing is chosen before the catalog is
        /// done, when dead, underground, while the combat OST is wanted or while allowed game music
        /// sounds. The key, not the track, decides when to switch.
        /// </summary>
        private void UpdateAmbient()
        {
            Player p = Player.m_localPlayer;
            string key = null;
            OstCatalog.Entry pickedHome = null;
            if (_catalog.Done && p != null && !p.IsDead() && !InInterior() && !_ost.Want && !_mainAllowed)
            {
                Heightmap.Biome biome = p.GetCurrentBiome();
                if (_homeOn.Value && _home != null)
                {
                    HomePlays plays = _home.Plays;
                    // With the menu open and a preview side set, that side stands in for the real
                    // time of day.
                    bool previewNight = MusicMenu.IsOpen && PreviewSide >= 0 ? PreviewSide == 1 : EnvMan.IsNight();
                    // Only a DayNight totem uses its Night id, and only at (previewed) night;
                    // other totems always resolve their Day id.
                    pickedHome = ChosenHome(previewNight && plays == HomePlays.DayNight ? _home.Night : _home.Day);
                    if (HomePlaysNow(plays, previewNight, MusicMenu.IsOpen))
                    {
                        // A totem without a resolvable pick falls back to the current biome's home
                        // theme, keyed per biome.
                        key = pickedHome != null ? AmbKey(_pickKeys, "pick:", pickedHome.Id) : AmbKey(_homeKeys, "home:", biome);
                    }
                }
                else if (_bare != Bare.None)
                {
                    // A music option is not a biome mode; those read as Silent (set in UpdatePlace).
                    key = _bare == Bare.Biome ? AmbKey(_homeKeys, "home:", biome) : "game:home";
                }
                else if (EnvMan.IsNight() && _modeHere == BiomeMode.CreepyMix && biome == Heightmap.Biome.Mistlands &&
                         _catalog.MistNight != null)
                {
                    key = "night:Mistlands";
                }
            }
            if (key == null)
            {
                _amb.Want = false;
                _ambKey = null;
                return;
            }
            // Fade down first, start on the next tick, so the old track never mixes with an instantly started one.
            if (key == _ambKey && _amb.Want)
            {
                // The same key is already wanted, so nothing changes; this is what keeps one track
                // running across frames.
                return;
            }
            if (key != _ambKey && _ambKey != null && _amb.Playing)
            {
                _amb.Want = false;
                return;
            }
            OstCatalog.Track track;
            if (key == "night:Mistlands")
            {
                track = _catalog.MistNight;
            }
            else if (key == "game:home")
            {
                track = GameHomeTrack();
            }
            else if (pickedHome != null)
            {
                track = pickedHome.Track;
            }
            else
            {
                // The biome's own theme, or one borrowed from a beaten biome when this biome is in
                // HostileBiomes.
                track = PickHomeTrack(p);
            }
            if (track == null)
            {
                _amb.Want = false;
                _ambKey = key;
                return;
            }
            // One clip is drawn at random from the track; a null clip leaves the key unrecorded,
            // so the pick is tried again on a later frame.
            AudioClip clip = track.Clips[UnityEngine.Random.Range(0, track.Clips.Length)];
            if (clip == null)
            {
                return;
            }
            _amb.Play(gameObject, track, clip);
            _ambKey = key;
        }

        internal static bool HomePlaysNow(HomePlays mode, bool night, bool preview)
        {
            // Always and DayNight play day and night; NightOnly plays only at night, DayOnly only by
            // day; a menu preview always plays.
            return ((mode == HomePlays.Always || mode == HomePlays.DayNight || (mode == HomePlays.NightOnly) == night) || preview);
        }

        /// <summary>
        /// Outside HostileBiomes this is the biome's own theme from the catalog. Inside, the pool
        /// holds each other non-hostile biome with a held boss key, and one is drawn at random on
        /// every call. Example: HostileBiomes "Swamp" with only BlackForest's boss key held gives
        /// the BlackForest theme in the Swamp; with no beaten biome the result is null and nothing
        /// plays.
        /// </summary>
        private OstCatalog.Track PickHomeTrack(Player p)
        {
            Heightmap.Biome biome = p.GetCurrentBiome();
            if (!InBiomeList(_hostileBiomes.Value, biome))
            {
                OstCatalog.Track track;
                return _catalog.BiomeMusic.TryGetValue(biome, out track) ? track : null;
            }
            // Monster home: borrow a beaten biome's theme instead of the invaded one.
            var pool = new List<OstCatalog.Track>();
            foreach (KeyValuePair<Heightmap.Biome, OstCatalog.Track> e in _catalog.BiomeMusic)
            {
                List<string> keys;
                if (e.Key != biome && !InBiomeList(_hostileBiomes.Value, e.Key) &&
                    _catalog.BiomeBossKeys.TryGetValue(e.Key, out keys))
                {
                    foreach (string k in keys)
                    {
                        if (HasKey(p, k))
                        {
                            pool.Add(e.Value);
                            break;
                        }
                    }
                }
            }
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        /// <summary>
        /// _homeCheck counts down to the next totem search; _lastTotem is the last totem found
        /// playing, and _totemNear is whether any totem was found by the last search.
        /// </summary>
        private float _homeCheck;
        private Totem _lastTotem;
        private bool _totemNear;
        private Totem _home;
        private bool _atHome;
        private Bare _bare;

        // The totem open in the menu wins; otherwise a playing totem found here within the last 5 s, rechecked twice a second.
        private Totem HomeTotem(Player p)
        {
            Totem current = MusicMenu.CurrentTotem;
            if (current != null)
            {
                return current;
            }
            if ((_homeCheck -= Time.deltaTime) <= 0f)
            {
                _homeCheck = 0.5f;
                Totem playing = Totem.Playing(p.transform.position, s_liZone, s_liCenter, s_liRadius, true);
                if (playing != null)
                {
                    _lastTotem = playing;
                    _lastAtHome = Time.time;
                }
                // True when either Totem.Playing query finds a totem; BareHome uses it to keep
                // bare home music out of a totem's area.
                _totemNear = playing != null ||
                    Totem.Playing(p.transform.position, s_liZone, s_liCenter, s_liRadius, false) != null;
            }
            // Example: a totem last found at t=100 stays the home until t=105 unless it is turned
            // off; after that null is returned until a search finds it again.
            if (_lastTotem == null || !_lastTotem.On || Time.time - _lastAtHome >= 5f)
            {
                return null;
            }
            return _lastTotem;
        }

        /// <summary>
        /// With HomeMusic on, being at a totem home or a bare home forces the mode to Silent, so
        /// the game's music is filtered while the home track plays; otherwise the current biome's
        /// mode applies. _quietHere then folds in the interior check for LateUpdateCore.
        /// </summary>
        private void UpdatePlace()
        {
            Player p = Player.m_localPlayer;
            _home = p != null ? HomeTotem(p) : null;
            _atHome = _home != null;
            _bare = p != null && !_atHome ? BareHome(p) : Bare.None;
            _modeHere = p == null || _homeOn.Value && (_atHome || _bare != Bare.None)
                ? BiomeMode.Silent
                : ModeOf(p.GetCurrentBiome());
            _quietHere = Quiet(_modeHere, InInterior());
        }

        /// <summary>
        /// A bare home needs both home options on, no totem nearby, a living player outdoors, and
        /// either the game's IsSafeInHome state or the TALTATO_LocationIntro home zone. Silent and
        /// CreepyMix give the biome theme; HomeAllDayBiomes give the game's home theme except in a
        /// Dramatic storm; other modes give it only while the mode is not quiet. Example:
        /// SilentNight at night is quiet, so None.
        /// </summary>
        private Bare BareHome(Player p)
        {
            if (!_homeOn.Value || !_bareHomeOn.Value || _totemNear ||
                p.IsDead() || InInterior() || !p.IsSafeInHome() && !s_liZone)
            {
                return Bare.None;
            }
            BiomeMode mode = ModeOf(p.GetCurrentBiome());
            if (mode == BiomeMode.Silent || mode == BiomeMode.CreepyMix)
            {
                return Bare.Biome;
            }
            if (InBiomeList(_homeAllDayBiomes.Value, p.GetCurrentBiome()))
            {
                return mode == BiomeMode.Dramatic && Stormy() ? Bare.None : Bare.GameHome;
            }
            return Quiet(mode, false) ? Bare.None : Bare.GameHome;
        }

        /// <summary>
        /// Linear search for the first catalog entry whose clip name equals
        /// OstCatalog.GameHomeClip, ignoring case; null when no entry has it.
        /// </summary>
        private OstCatalog.Track GameHomeTrack()
        {
            foreach (OstCatalog.Entry e in _catalog.Entries)
            {
                if (string.Equals(e.Clip, OstCatalog.GameHomeClip, StringComparison.OrdinalIgnoreCase))
                {
                    return e.Track;
                }
            }
            return null;
        }

        /// <summary>
        /// Biomes without a config entry read Silent; stored values always pass through
        /// Modes.Clamp, so a mode a biome does not allow never reaches callers.
        /// </summary>
        internal BiomeMode ModeOf(Heightmap.Biome b)
        {
            ConfigEntry<BiomeMode> mode;
            if (!_modes.TryGetValue(b, out mode))
            {
                return BiomeMode.Silent;
            }
            return Modes.Clamp(b, mode.Value);
        }

        /// <summary>
        /// Quiet means the game's music should be muted. Underground, the time-based modes never
        /// mute while Silent and CreepyMix still do; only UpdatePlace passes a real interior flag,
        /// the other callers pass false.
        /// </summary>
        private bool Quiet(BiomeMode m, bool interior)
        {
            switch (m)
            {
                case BiomeMode.Vanilla:
                    return false;
                case BiomeMode.SilentNight:
                    return !interior && EnvMan.IsNight();
                case BiomeMode.SilentDay:
                    return !interior && !EnvMan.IsNight();
                case BiomeMode.Dramatic:
                    return !interior && (EnvMan.IsNight() || Stormy());
                default:
                    return true; // Silent, CreepyMix
            }
        }

        /// <summary>
        /// Cache for Stormy: the environment and StormEnvironments text last judged, and the
        /// answer.
        /// </summary>
        private EnvSetup _stormEnv;
        private string _stormRaw;
        private bool _storm;

        /// <summary>
        /// The storm test runs again only when the environment object or the StormEnvironments text
        /// changes; otherwise the cached answer is returned.
        /// </summary>
        private bool Stormy()
        {
            EnvSetup env = Refl.CurrentEnv();
            if (env != _stormEnv || _stormRaw != _stormEnvs.Value)
            {
                _stormEnv = env;
                _stormRaw = _stormEnvs.Value;
                _storm = IsStorm();
            }
            return _storm;
        }

        /// <summary>
        /// Builds the per-biome help text: Dramatic is left out for AshLands, CreepyMix appears
        /// only for Mistlands and the sailing note only for Ocean.
        /// </summary>
        private static string ModeHelp(Heightmap.Biome b)
        {
            string h =
                "Music in this biome. Vanilla: the game's music. Silent: the game's music is muted " +
                "(bosses, places, traders and AllowedMusic still play). SilentNight: muted at night. " +
                "SilentDay: muted by day.";
            if (b != Heightmap.Biome.AshLands)
            {
                h += " Dramatic: muted at night and in storms (StormEnvironments).";
            }
            if (b == Heightmap.Biome.Mistlands)
            {
                h += " CreepyMix: muted, and at night outside home MistlandsNightMusic.";
            }
            if (b == Heightmap.Biome.Ocean)
            {
                h += " Sailing music follows this mode wherever you sail, except SailingAlwaysOn.";
            }
            h += " Underground only Silent" + (b == Heightmap.Biome.Mistlands ? " and CreepyMix" : "") +
                " mute dungeon music. At home with HomeMusic on the home music plays. Set from a Totem of Songs.";
            return h;
        }

        // Three seconds after loading, only in the world and out of intro/death.
        private void AskSoundtrack()
        {
            Player p = Player.m_localPlayer;
            if (!_askSoundtrack.Value || MusicMenu.IsOpen || p == null || p.IsDead() || p.InIntro())
            {
                // Any blocking condition cancels the schedule, so the 3 s wait starts over once
                // the player is back in the world.
                _askAt = -1f;
                return;
            }
            if (_askAt < 0f)
            {
                _askAt = Time.time + 3f;
            }
            if (Time.time < _askAt)
            {
                return;
            }
            // After the window is shown, the next attempt is scheduled 3 s later; it only fires
            // while the option is still on and the menu is closed.
            _askAt = Time.time + 3f;
            MusicMenu.ShowSoundtrack();
        }

        /// <summary>
        /// Cache for ChosenHome: the id and catalog last resolved, and the entry found.
        /// </summary>
        private string _pickRaw;
        private OstCatalog _pickCatalog;
        private OstCatalog.Entry _pick;

        // Cached per chosen track id.
        private OstCatalog.Entry ChosenHome(string id)
        {
            // A new catalog after a world change invalidates the cache as well as a new id.
            if (_pickRaw != id || _pickCatalog != _catalog)
            {
                _pickRaw = id;
                _pickCatalog = _catalog;
                _pick = null;
                if (!string.IsNullOrEmpty(_pickRaw))
                {
                    // Only the first entry with the id counts; if it does not resolve, the result
                    // stays null rather than trying later entries with the same id.
                    foreach (OstCatalog.Entry e in _catalog.Entries)
                    {
                        if (SameId(e.Id, _pickRaw))
                        {
                            if (_catalog.Resolve(e) != null)
                            {
                                _pick = e;
                            }
                            break;
                        }
                    }
                }
            }
            return _pick;
        }

        /// <summary>
        /// Conditions are alternatives: the first satisfied one unlocks the entry, Always unlocks
        /// it outright, and an entry with no conditions stays locked.
        /// </summary>
        private static bool Unlocked(Player p, OstCatalog.Entry e)
        {
            foreach (OstCatalog.Cond c in e.Conds)
            {
                switch (c.Kind)
                {
                    case OstCatalog.CondKind.Key:
                        if (HasKey(p, c.Value)) return true;
                        break;
                    case OstCatalog.CondKind.Biome:
                        if (Refl.BiomeKnown(p, c.Value)) return true;
                        break;
                    case OstCatalog.CondKind.Material:
                        if (p.IsMaterialKnown(c.Value)) return true;
                        break;
                    case OstCatalog.CondKind.Recipe:
                        if (p.IsRecipeKnown(c.Value)) return true;
                        break;
                    case OstCatalog.CondKind.Always:
                        return true;
                }
            }
            return false;
        }

        internal float TotemHoldTime
        {
            get { return _totemHold.Value; }
        }

        internal float TotemRadius
        {
            get { return _totemRadius.Value; }
        }

        internal bool OneTotemOn
        {
            get { return _oneTotemOn.Value; }
        }

        /// <summary>
        /// CombatOn and RaidRemix write straight into their config entries, so a change made from a
        /// totem becomes the stored option.
        /// </summary>
        internal bool CombatOn
        {
            get { return _ostOn.Value; }
            set { _ostOn.Value = value; }
        }

        internal string HostileBiomes
        {
            get { return _hostileBiomes.Value; }
        }

        internal bool RaidRemix
        {
            get { return _raidOst.Value; }
            set { _raidOst.Value = value; }
        }

        /// <summary>
        /// Clamped like every other mode write; a biome without an entry is ignored.
        /// </summary>
        internal void SetMode(Heightmap.Biome b, BiomeMode m)
        {
            ConfigEntry<BiomeMode> mode;
            if (_modes.TryGetValue(b, out mode))
            {
                mode.Value = Modes.Clamp(b, m);
            }
        }

        /// <summary>
        /// A null choice keeps the current modes, but the prompt is still turned off.
        /// </summary>
        internal void ChooseSoundtrack(Soundtrack? s)
        {
            if (s != null)
            {
                foreach (Heightmap.Biome b in OstCatalog.BiomeOrder)
                {
                    SetMode(b, Modes.Of(s.Value, b));
                }
            }
            _askSoundtrack.Value = false;
        }

        /// <summary>
        /// A beaten biome shows its biome icon; otherwise the enemy icon is returned and unseen
        /// tells whether the player has not yet discovered the biome. Null until the catalog is
        /// done or without a player.
        /// </summary>
        internal Sprite BiomeIcon(Heightmap.Biome b, out bool unseen)
        {
            unseen = false;
            Sprite icon;
            Player p = Player.m_localPlayer;
            if (p == null || !_catalog.Done)
            {
                return null;
            }
            if (BiomeBeaten(p, b) && _catalog.BiomeIcons.TryGetValue(b, out icon))
            {
                return icon;
            }
            unseen = !Refl.BiomeKnown(p, BiomeSector.GetBiomeName(b));
            return _catalog.EnemyIcons.TryGetValue(b, out icon) ? icon : null;
        }

        /// <summary>
        /// Lists entries that did not fail and are either unlocked or already chosen on this totem,
        /// so a totem's current day or night pick stays listed even while locked. The night id only
        /// counts for DayNight totems.
        /// </summary>
        internal List<OstCatalog.Entry> HomeChoices(Player p, Totem t)
        {
            if (!_catalog.Done || p == null || t == null)
            {
                return null;
            }
            string day = t.Day;
            string night = t.Plays == HomePlays.DayNight ? t.Night : null;
            var list = new List<OstCatalog.Entry>();
            foreach (OstCatalog.Entry e in _catalog.Entries)
            {
                if (!e.Failed && (Unlocked(p, e) || SameId(e.Id, day) || SameId(e.Id, night)))
                {
                    list.Add(e);
                }
            }
            return list;
        }

        internal Heightmap.Biome TotemBiome(Totem t)
        {
            // What a DayNight totem plays now: its night track at night, so its marker shows there.
            string id = t.Plays == HomePlays.DayNight && EnvMan.instance != null && EnvMan.IsNight()
                ? t.Night : t.Day;
            // A totem without a pick reports the biome it stands in.
            if (string.IsNullOrEmpty(id))
            {
                return Heightmap.FindBiome(t.transform.position);
            }
            if (_catalog != null && _catalog.Done)
            {
                foreach (OstCatalog.Entry e in _catalog.Entries)
                {
                    if (SameId(e.Id, id))
                    {
                        return e.Biome;
                    }
                }
            }
            // An id not in the catalog, or a catalog that is not ready, gives Biome.None.
            return Heightmap.Biome.None;
        }

        /// <summary>
        /// Picks the Icon1 map pin nearest to pos in the horizontal plane, within 50 m; on equal
        /// distance the later pin wins because of &lt;=. Example: pins at 10 m and 40 m give the 10
        /// m one; no Icon1 pin within 50 m gives null. A pin with an empty name yields plain
        /// "Home".
        /// </summary>
        internal static string HomeName(Vector3 pos)
        {
            List<Minimap.PinData> pins = Refl.Pins(Minimap.instance);
            if (pins == null)
            {
                return null;
            }
            Minimap.PinData best = null;
            float dist = 50f;
            foreach (Minimap.PinData pin in pins)
            {
                if (pin != null && pin.m_type == Minimap.PinType.Icon1)
                {
                    float d = Utils.DistanceXZ(pin.m_pos, pos);
                    if (d <= dist)
                    {
                        dist = d;
                        best = pin;
                    }
                }
            }
            if (best == null)
            {
                return null;
            }
            return string.IsNullOrEmpty(best.m_name) ? "Home" : "Home: " + best.m_name;
        }

        /// <summary>
        /// Ordinal comparison ignoring case; two nulls are equal and null never equals a non-null
        /// id.
        /// </summary>
        private static bool SameId(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets other classes share LogOnce's one-warning-per-error rule.
        /// </summary>
        internal void Warn(string where, Exception e)
        {
            LogOnce(where, e);
        }

        internal bool LogTotem
        {
            get { return false; }
        }

        // A removed option would otherwise stay on record as orphaned forever.
        private void DropOrphan(string section, string key)
        {
            try
            {
                // OrphanedEntries is a non-public BepInEx property reached by reflection; if it is
                // not found or has another type nothing happens, and the file is saved only when
                // an entry was really removed.
                PropertyInfo p = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                var dict = p != null
                    ? p.GetValue(Config, null) as Dictionary<ConfigDefinition, string>
                    : null;
                if (dict != null && dict.Remove(new ConfigDefinition(section, key)))
                {
                    Config.Save();
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("cfg cleanup failed: " + e.Message);
            }
        }

        internal void LogInfo(string s)
        {
            Logger.LogInfo(s);
        }

        /// <summary>
        /// Reports the zone last read by LiZoneChanged; when the result is false, center and radius
        /// still hold the last zone's values.
        /// </summary>
        internal static bool HomeZone(out Vector3 center, out float radius)
        {
            center = s_liCenter;
            radius = s_liRadius;
            return s_liZone;
        }

        /// <summary>
        /// Mirror the optional TALTATO_LocationIntro mod's home zone; they are static because
        /// LiZoneChanged runs as a Harmony postfix with no instance.
        /// </summary>
        private static bool s_liHooked;
        private static bool s_liZone;
        private static Vector3 s_liCenter;
        private static float s_liRadius;
        private static MethodInfo s_liInside;
        private static FieldInfo s_liPin;
        private static FieldInfo s_liRad;
        private static object s_liHome;
        private static object s_liHomeExt;

        // TALTATO_LocationIntro's home zone is its Inside(Home/HomeExt) result, refreshed on its trigger events.
        private void HookLocationIntro()
        {
            if (s_liHooked)
            {
                return;
            }
            s_liHooked = true;
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Static | BindingFlags.Instance;
            try
            {
                // Both types are looked up by assembly-qualified name; without that mod loaded
                // they are null and no hook is made.
                Type zt = Type.GetType("TALTATO.LocationIntro.ZoneTrigger, TALTATO_LocationIntro");
                Type kt = Type.GetType("TALTATO.LocationIntro.ZoneKind, TALTATO_LocationIntro");
                if (zt == null || kt == null)
                {
                    return;
                }
                s_liInside = zt.GetMethod("Inside", any, null, new[] { kt }, null);
                s_liPin = zt.GetField("Pin", any);
                s_liRad = zt.GetField("Radius", any);
                // All three members are required; leaving s_liInside null disables LiZoneChanged.
                if (s_liInside == null || s_liPin == null || s_liRad == null)
                {
                    s_liInside = null;
                    return;
                }
                s_liHome = Enum.Parse(kt, "Home");
                s_liHomeExt = Enum.Parse(kt, "HomeExt");
                // A separate Harmony id keeps these patches apart from the main PatchAll set.
                Harmony h = new Harmony("taltato.totemofsongs.locationintro");
                var post = new HarmonyMethod(typeof(Plugin).GetMethod("LiZoneChanged", any));
                // Each trigger event that can change the zone reruns LiZoneChanged as a postfix; a
                // method that is not found is skipped.
                foreach (string m in new[] { "OnTriggerEnter", "OnTriggerExit", "OnDisable", "ResetAll" })
                {
                    MethodInfo target = zt.GetMethod(m, any);
                    if (target != null)
                    {
                        h.Patch(target, postfix: post);
                    }
                }
            }
            catch (Exception e)
            {
                s_liInside = null;
                Logger.LogWarning("TALTATO_LocationIntro hook failed: " + e.Message);
            }
        }

        /// <summary>
        /// Asks the zone trigger type for the current Home zone, then the HomeExt zone, and copies
        /// that trigger's pin position and Radius field. Any reflection error switches the hook off
        /// for the rest of the session and clears the zone.
        /// </summary>
        private static void LiZoneChanged()
        {
            if (s_liInside == null)
            {
                return;
            }
            try
            {
                UnityEngine.Object t = s_liInside.Invoke(null, new object[] { s_liHome }) as UnityEngine.Object;
                if (t == null)
                {
                    t = s_liInside.Invoke(null, new object[] { s_liHomeExt }) as UnityEngine.Object;
                }
                Minimap.PinData pin = t != null ? s_liPin.GetValue(t) as Minimap.PinData : null;
                s_liZone = pin != null;
                if (!s_liZone)
                {
                    return;
                }
                s_liCenter = pin.m_pos;
                s_liRadius = (float)s_liRad.GetValue(t);
            }
            catch (Exception)
            {
                s_liInside = null;
                s_liZone = false;
            }
        }

        /// <summary>
        /// Active non-boss event for this frame, or null; set in Update from ActiveRaid.
        /// </summary>
        private RandomEvent _raid;

        /// <summary>
        /// Decides each frame whether the combat channel wants to play. Priority: a Hildir miniboss
        /// track, then silence during an unremixed raid, then starting by raid, dungeon or outdoor
        /// thresholds, and while playing, the calm countdown to StopDelay.
        /// </summary>
        private void UpdateOst(MusicMan mm)
        {
            Player p = Player.m_localPlayer;
            if (!_ostOn.Value || !_catalog.Done || p == null || p.IsDead())
            {
                _ost.Want = false;
                // Clearing the next count time makes the first enabled frame count at once.
                _countNext = 0f;
                return;
            }
            bool targeted = p.IsTargeted();
            if (Time.time >= _countNext || (targeted && !_wasTargeted))
            {
                // Aggro jumps try a fresh count now instead of up to CountEvery late.
                _countNext = Time.time + CountEvery;
                // The Hildir track must be computed after CountHostilesOn, because it reads the
                // _engaged set that count just rebuilt.
                _count = CountHostilesOn(p, out _countHuge);
                _countHildir = HildirBossTrack();
            }
            _wasTargeted = targeted;
            int hostiles = _count;
            string huge = _countHuge;
            RandomEvent raid = _raidOst.Value ? _raid : null;
            OstCatalog.Track hildir = _countHildir;
            if (hildir != null)
            {
                // Hildir miniboss fight: its original dungeon track leads.
                if (!_ost.Want || _ost.Track != hildir)
                {
                    // Restarts only when the channel is off or on another track, so a running
                    // Hildir track is not redrawn every frame.
                    PlayOst(hildir);
                }
                _calmTimer = 0f;
                return;
            }
            if (_raid != null && !_raidOst.Value)
            {
                _ost.Want = false;
                return;
            }
            if (!_ost.Want)
            {
                if (raid != null)
                {
                    // A raid beats StartOst's "no OST in this biome" guard.
                    StartOst(p, hostiles, huge, raid, false);
                    return;
                }
                // Starting needs the player targeted; with SkipDuringBossOrRaid, boss music judged
                // by name or clip also blocks it.
                if (targeted && (!_skipForced.Value || !ForcedMusicPlaying(mm)))
                {
                    if (InInterior())
                    {
                        // Dungeons use DungeonMinEnemies, and a huge or DungeonStrongEnemies
                        // creature starts the music alone. Example with the default 3: two enemies
                        // do nothing, three start it.
                        if (hostiles >= _dungeonMin.Value || huge != null || _strongEngaged)
                        {
                            StartDungeonOst(p, hostiles, huge);
                        }
                    }
                    else if (hostiles >= MinEnemiesFor(p.GetCurrentBiome()) || huge != null)
                    {
                        StartOst(p, hostiles, huge, null, false);
                    }
                }
            }
            else
            {
                // Being targeted, any counted hostile or a remixed raid keeps the OST going and
                // resets the calm timer.
                if (targeted || hostiles > 0 || raid != null)
                {
                    _calmTimer = 0f;
                    return;
                }
                _calmTimer += Time.deltaTime;
                // Example: with StopDelay 6, six seconds in a row untargeted and with nothing
                // counted clear Want, and Tick takes the channel from there with FadeOut.
                if (_calmTimer >= _stopDelay.Value)
                {
                    _ost.Want = false;
                }
            }
        }

        /// <summary>
        /// Parsed HugeEnemies names; like the engaged and excluded sets below, it compares names
        /// ignoring case.
        /// </summary>
        private readonly HashSet<string> _huge =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names of creatures counted in the latest count, read by HildirBossTrack.
        /// </summary>
        private readonly HashSet<string> _engaged =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _excluded =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seconds between two hostile counts; a fresh aggro skips the wait.
        /// </summary>
        private const float CountEvery = 0.25f;

        private float _countNext;
        private int _count;
        private string _countHuge;
        private OstCatalog.Track _countHildir;
        private bool _wasTargeted;

        // huge: the first HugeEnemies creature engaged whose boss is not beaten, else null.
        private int CountHostilesOn(Player p, out string huge)
        {
            huge = null;
            // The three lists are re-parsed here only when their config text changed since the
            // last count.
            if (_hugeRaw != _hugeEnemies.Value)
            {
                _hugeRaw = _hugeEnemies.Value;
                _huge.Clear();
                foreach (string h in SplitList(_hugeRaw))
                {
                    _huge.Add(h);
                }
            }
            if (_excludedRaw != _excludedEnemies.Value)
            {
                _excludedRaw = _excludedEnemies.Value;
                _excluded.Clear();
                foreach (string n in SplitList(_excludedRaw))
                {
                    _excluded.Add(n);
                }
            }
            if (_strongRaw != _dungeonStrong.Value)
            {
                _strongRaw = _dungeonStrong.Value;
                _strong.Clear();
                foreach (string s in SplitList(_strongRaw))
                {
                    _strong.Add(s);
                }
            }
            // _engaged and _strongEngaged are rebuilt from scratch each count; HildirBossTrack and
            // UpdateOst read them until the next one.
            _engaged.Clear();
            _strongEngaged = false;
            int count = 0;
            // Distance is compared squared to avoid a square root: Range 30 becomes 900, so a
            // creature 20 m away (400) counts and one 31 m away (961) does not.
            float range2 = _range.Value * _range.Value;
            Vector3 playerPos = p.transform.position;
            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                if (ai == null || !ai.IsAlerted())
                {
                    continue;
                }
                Character c = ai.GetComponent(typeof(Character)) as Character;
                if (c == null || c.IsDead() || !BaseAI.IsEnemy(c, p))
                {
                    continue;
                }
                Vector3 pos = ai.transform.position;
                float dx = pos.x - playerPos.x;
                float dy = pos.y - playerPos.y;
                float dz = pos.z - playerPos.z;
                if (dx * dx + dy * dy + dz * dz > range2)
                {
                    continue;
                }
                ZNetView nv = ai.GetComponent(typeof(ZNetView)) as ZNetView;
                // A creature this client owns is skipped unless it targets the player; creatures
                // not owned here, or without a valid ZNetView, count without that check.
                if (nv != null && nv.IsValid() && nv.IsOwner() && ai.GetTargetCreature() != p)
                {
                    continue;
                }
                string name = CreatureName(c, nv);
                // Excluded creatures count neither toward the total nor as engaged, so they cannot
                // start Hildir or strong-enemy music either.
                if (_excluded.Contains(name))
                {
                    continue;
                }
                _engaged.Add(name);
                if (_strong.Contains(name))
                {
                    _strongEngaged = true;
                }
                count++;
                // Only the first qualifying huge creature is reported; retired ones still add to
                // the count.
                if (huge == null && _huge.Contains(name) && !IsRetired(p, name))
                {
                    huge = name;
                }
            }
            return count;
        }

        /// <summary>
        /// Cache for ForcedMusicPlaying: the track name, clip and catalog last judged, and the
        /// answer.
        /// </summary>
        private string _forcedMusic;
        private AudioClip _forcedClip;
        private OstCatalog _forcedCatalog;
        private bool _forced;

        // Only recounts when the track, its clip or the catalog changed.
        private bool ForcedMusicPlaying(MusicMan mm)
        {
            string n = Refl.CurrentMusicName(mm);
            AudioSource s = Refl.MusicSource(mm);
            AudioClip c = s != null ? s.clip : null;
            if (n != _forcedMusic || c != _forcedClip || _forcedCatalog != _catalog)
            {
                _forcedMusic = n;
                _forcedClip = c;
                _forcedCatalog = _catalog;
                _forced = ForcedMusic(n, c);
            }
            return _forced;
        }

        // Judged by name and by clip.
        private bool ForcedMusic(string name, AudioClip clip)
        {
            // Any name containing "boss", in any case, counts as forced; otherwise the clip is
            // looked up in every boss track of the catalog.
            if (name.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (clip == null)
            {
                return false;
            }
            foreach (KeyValuePair<Heightmap.Biome, List<KeyValuePair<string, OstCatalog.Track>>> b in _catalog.Bosses)
            {
                foreach (KeyValuePair<string, OstCatalog.Track> w in b.Value)
                {
                    if (Array.IndexOf(w.Value.Clips, clip) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Names are cached by the ZDO's prefab hash, so the clone suffix is stripped once per
        /// prefab; without a ZDO the name is worked out on each call.
        /// </summary>
        private string CreatureName(Character c, ZNetView nv)
        {
            ZDO z = nv != null ? nv.GetZDO() : null;
            if (z == null)
            {
                return PrefabName(c.gameObject.name);
            }
            int p = z.GetPrefab();
            string n;
            return _creatureNames.TryGetValue(p, out n)
                ? n
                : _creatureNames[p] = PrefabName(c.gameObject.name);
        }

        /// <summary>
        /// Cuts at the first '(' and trims: "Troll(Clone)" becomes "Troll"; null or empty gives "".
        /// </summary>
        private static string PrefabName(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return "";
            }
            int i = n.IndexOf('(');
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        private string _retireRaw;
        private string _strongRaw;
        private bool _strongEngaged;

        // Null while there is none, or for a boss event.
        private RandomEvent ActiveRaid()
        {
            RandomEvent raid = Refl.ActiveEvent();
            // Boss events are recognised by name from the catalog, so a boss fight is never
            // treated as a raid.
            if (raid == null || string.IsNullOrEmpty(raid.m_name) || _catalog.BossEventNames.Contains(raid.m_name))
            {
                return null;
            }
            return raid;
        }

        /// <summary>
        /// Parses HugeRetiredAfterBoss into creature to bosses when its text changes: pairs split
        /// on ';', the boss before the first ':', creatures after it split on ','. With the
        /// default, Troll maps to Bonemass and Lox to Fader. A creature is retired once any of its
        /// bosses' keys is held; entries without ':' or with an empty boss name are skipped.
        /// </summary>
        private bool IsRetired(Player p, string prefab)
        {
            if (_retireRaw != _hugeRetire.Value)
            {
                _retireRaw = _hugeRetire.Value;
                _retireMap.Clear();
                foreach (string pair in (_retireRaw ?? "").Split(';'))
                {
                    int i = pair.IndexOf(':');
                    if (i <= 0)
                    {
                        continue;
                    }
                    string boss = pair.Substring(0, i).Trim();
                    foreach (string c in SplitList(pair.Substring(i + 1)))
                    {
                        List<string> bosses;
                        if (!_retireMap.TryGetValue(c, out bosses))
                        {
                            _retireMap[c] = bosses = new List<string>();
                        }
                        bosses.Add(boss);
                    }
                }
            }
            List<string> bs;
            if (!_retireMap.TryGetValue(prefab, out bs))
            {
                return false;
            }
            foreach (string boss in bs)
            {
                string key;
                if (_catalog.BossKeyByPrefab.TryGetValue(boss, out key) && HasKey(p, key))
                {
                    return true;
                }
            }
            return false;
        }

        // Each candidate pool is one weighted pick.
        // huge: the OST starts because a HugeEnemies creature is close, not because of biome settings.
        private void StartOst(Player p, int count, string huge, RandomEvent raid, bool dungeon)
        {
            Heightmap.Biome biome = p.GetCurrentBiome();
            // NoOstBiomes only blocks ordinary outdoor starts; dungeons, huge enemies and raids
            // ignore it.
            if (!dungeon && huge == null && raid == null && InBiomeList(_noOstBiomes.Value, biome))
            {
                return;
            }
            if (raid != null)
            {
                // A forced raid track wins over every pool.
                OstCatalog.Track track = ForcedRaidTrack(p, raid);
                if (track != null)
                {
                    PlayOst(track);
                    return;
                }
            }
            List<List<OstCatalog.Track>> pools = new List<List<OstCatalog.Track>>();
            List<int> weights = new List<int>();
            var bossTracks = new HashSet<OstCatalog.Track>();
            var genericEarned = new List<OstCatalog.Track>();
            // The generic bosses always count toward this set (an option toggles their pick), but only earned tracks pick.
            foreach (string boss in SplitList(_genericBosses.Value))
            {
                KeyValuePair<string, OstCatalog.Track> w;
                if (_catalog.BossByPrefab.TryGetValue(boss, out w))
                {
                    bossTracks.Add(w.Value);
                    if (HasKey(p, w.Key))
                    {
                        genericEarned.Add(w.Value);
                    }
                }
            }
            if (_useGenericBosses.Value)
            {
                AddPool(pools, weights, genericEarned, 1);
            }
            // PoolBosses leaves out the GenericBosses tracks even when PoolGenericBosses is off,
            // since bossTracks is filled regardless of that option.
            if (_useBoss.Value)
            {
                var bosses = new List<OstCatalog.Track>();
                foreach (KeyValuePair<Heightmap.Biome, List<KeyValuePair<string, OstCatalog.Track>>> b in _catalog.Bosses)
                {
                    foreach (KeyValuePair<string, OstCatalog.Track> w in b.Value)
                    {
                        if (!bossTracks.Contains(w.Value) && HasKey(p, w.Key))
                        {
                            bosses.Add(w.Value);
                        }
                    }
                }
                AddPool(pools, weights, bosses, 1);
            }
            if (_useHildir.Value)
            {
                var hildir = new List<OstCatalog.Track>();
                // Hildir tracks join only for chests whose key is held.
                foreach (KeyValuePair<string, OstCatalog.Track> w in _catalog.Hildir)
                {
                    if (HasKey(p, w.Key))
                    {
                        hildir.Add(w.Value);
                    }
                }
                AddPool(pools, weights, hildir, 1);
            }
            if (_usePoolUnlocked.Value)
            {
                var unlocked = new List<OstCatalog.Track>();
                foreach (KeyValuePair<Heightmap.Biome, List<OstCatalog.Track>> b in _catalog.BiomeTracks)
                {
                    // Beaten biomes outside NeverGenericBiomes share one pool that can play in any
                    // biome.
                    if (!InBiomeList(_neverGeneric.Value, b.Key) && BiomeBeaten(p, b.Key))
                    {
                        unlocked.AddRange(b.Value);
                    }
                }
                AddPool(pools, weights, unlocked, 1);
            }
            List<OstCatalog.Track> biomePool;
            // Raids skip the current biome's pool; a beaten biome outside NeverGenericBiomes is
            // already in the unlocked pool while PoolUnlockedBiomes is on.
            if (raid == null && _usePoolBiome.Value && _catalog.BiomeTracks.TryGetValue(biome, out biomePool))
            {
                if (!BiomeBeaten(p, biome))
                {
                    // Example: with UnbeatenBiomeWeight 2 and two other pools, the current biome's
                    // pool is drawn 2 times in 4; a weight below 1 is raised to 1.
                    AddPool(pools, weights, biomePool, Math.Max(1, _unbeatenWeight.Value));
                }
                else if (InBiomeList(_neverGeneric.Value, biome) || !_usePoolUnlocked.Value)
                {
                    // Beaten, but still a biome only pick (Mistlands by default, or no unlocked pool).
                    AddPool(pools, weights, biomePool, 1);
                }
            }
            if (pools.Count == 0)
            {
                // With no pool nothing starts, and UpdateOst tries again on a later frame while
                // its conditions hold.
                return;
            }
            int total = 0;
            foreach (int w in weights)
            {
                total += w;
            }
            // Weighted pick: roll runs from 0 to total-1 and the loop subtracts each weight until
            // roll falls inside one. Example: weights 1,2,1 give total 4; roll 2 passes the first
            // pool (roll becomes 1) and stops in the second. Every weight is at least 1, so the
            // loop always stops inside the list.
            int roll = UnityEngine.Random.Range(0, total);
            int i;
            for (i = 0; roll >= weights[i]; roll -= weights[i], i++)
            {
            }
            List<OstCatalog.Track> tracks = pools[i];
            // Within the chosen pool every track is equally likely.
            PlayOst(tracks[UnityEngine.Random.Range(0, tracks.Count)]);
        }

        /// <summary>
        /// Null or empty pools are dropped so they never take a weight, which keeps the roll from
        /// landing on a pool with no tracks.
        /// </summary>
        private static void AddPool(List<List<OstCatalog.Track>> pools, List<int> weights,
            List<OstCatalog.Track> pool, int weight)
        {
            if (pool == null || pool.Count == 0)
            {
                return;
            }
            pools.Add(pool);
            weights.Add(weight);
        }

        /// <summary>
        /// Draws a random clip from the track and does nothing on a null clip. Otherwise the
        /// ambient channel stops at once, the combat channel starts and the calm timer restarts.
        /// </summary>
        private void PlayOst(OstCatalog.Track track)
        {
            AudioClip clip = track.Clips[UnityEngine.Random.Range(0, track.Clips.Length)];
            if (clip == null)
            {
                return;
            }
            _amb.StopNow();
            _ost.Play(gameObject, track, clip);
            _calmTimer = 0f;
        }

        /// <summary>
        /// A biome counts as beaten when any of its boss keys is held; a biome without known boss
        /// keys never does.
        /// </summary>
        private bool BiomeBeaten(Player p, Heightmap.Biome biome)
        {
            List<string> keys;
            if (!_catalog.BiomeBossKeys.TryGetValue(biome, out keys))
            {
                return false;
            }
            foreach (string k in keys)
            {
                if (HasKey(p, k))
                {
                    return true;
                }
            }
            return false;
        }

        // Raid remix for Hildir, Mistlands and the raids' own music; a null return lets StartOst use its usual pick.
        private OstCatalog.Track ForcedRaidTrack(Player p, RandomEvent raid)
        {
            // Raids listed in RaidOwnMusic play their own game track.
            if (!string.IsNullOrEmpty(raid.m_forceMusic))
            {
                // A RaidOwnMusic name must equal the raid's forced music, ignoring case, and
                // OstCatalog.Find must know the track.
                foreach (string n in SplitList(_raidOwnMusic.Value))
                {
                    if (string.Equals(n, raid.m_forceMusic, StringComparison.OrdinalIgnoreCase))
                    {
                        OstCatalog.Track own = OstCatalog.Find(raid.m_forceMusic);
                        if (own != null)
                        {
                            return own;
                        }
                    }
                }
            }
            if (_raidForceHildir.Value)
            {
                // Hildir raids are matched first by a chest key among the raid's required keys,
                // then by the digit in the event name.
                foreach (KeyValuePair<string, OstCatalog.Track> w in _catalog.Hildir)
                {
                    if (ListHas(raid.m_requiredGlobalKeys, w.Key) || ListHas(raid.m_altRequiredPlayerKeysAny, w.Key) ||
                        ListHas(raid.m_altRequiredPlayerKeysAll, w.Key))
                    {
                        return w.Value;
                    }
                }
                string name = raid.m_name ?? "";
                int at = name.IndexOf("hildir", StringComparison.OrdinalIgnoreCase);
                // The event name may carry the chest's number after "hildir".
                if (at >= 0)
                {
                    foreach (KeyValuePair<string, OstCatalog.Track> w in _catalog.Hildir)
                    {
                        // Example: chest key chest_hildir2 ends in '2', so any '2' at or after the
                        // "hildir" in the event name selects that chest's track; the first match
                        // in the dictionary's order wins.
                        char d = w.Key.Length > 0 ? w.Key[w.Key.Length - 1] : ' ';
                        if (char.IsDigit(d) && name.IndexOf(d, at) >= 0)
                        {
                            return w.Value;
                        }
                    }
                }
            }
            // Mistlands raids take the Mistlands night track when RaidForceMistlands is on and the
            // catalog has that track.
            if (_raidForceMistlands.Value && raid.m_biome == Heightmap.Biome.Mistlands && _catalog.MistNight != null)
            {
                return _catalog.MistNight;
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive membership test; a null list holds nothing.
        /// </summary>
        private static bool ListHas(List<string> list, string key)
        {
            if (list == null)
            {
                return false;
            }
            foreach (string s in list)
            {
                if (string.Equals(s, key, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // The dungeon's own track leads when the catalog knows it; otherwise the random OST.
        private void StartDungeonOst(Player p, int count, string huge)
        {
            string original = InteriorMusicName();
            // Hildir quest dungeon music is left out here; it reaches the combat channel only
            // through a miniboss fight in UpdateOst.
            if (!string.IsNullOrEmpty(original) && !_catalog.HildirMusicNames.Contains(original))
            {
                OstCatalog.Track track = OstCatalog.Find(original);
                if (track != null)
                {
                    PlayOst(track);
                    return;
                }
            }
            StartOst(p, count, huge, null, true);
        }

        /// <summary>
        /// Takes the current environment's music names in the order night, day, morning, evening
        /// and returns the first non-empty one, so an interior with a single track yields it at any
        /// time of day.
        /// </summary>
        private static string InteriorMusicName()
        {
            EnvSetup env = Refl.CurrentEnv();
            if (env == null)
            {
                return null;
            }
            foreach (string m in new[] { env.m_musicNight, env.m_musicDay, env.m_musicMorning, env.m_musicEvening })
            {
                if (!string.IsNullOrEmpty(m))
                {
                    return m;
                }
            }
            return null;
        }

        private string _hildirBossRaw;

        /// <summary>
        /// Parses HildirBosses when its text changes: entries split on ';', the chest after the
        /// last ':', bosses before it split on ','. With the default, GoblinShaman_Hildir and
        /// GoblinBrute_Hildir both map to chest_hildir3; a boss listed twice keeps the later chest.
        /// The first engaged creature whose chest has a catalog track decides the result.
        /// </summary>
        private OstCatalog.Track HildirBossTrack()
        {
            if (_hildirBossRaw != _hildirBosses.Value)
            {
                _hildirBossRaw = _hildirBosses.Value;
                _hildirBossChest.Clear();
                foreach (string pair in (_hildirBossRaw ?? "").Split(';'))
                {
                    int i = pair.LastIndexOf(':');
                    if (i <= 0)
                    {
                        continue;
                    }
                    string chest = pair.Substring(i + 1).Trim();
                    foreach (string b in SplitList(pair.Substring(0, i)))
                    {
                        _hildirBossChest[b] = chest;
                    }
                }
            }
            foreach (string c in _engaged)
            {
                string chest;
                OstCatalog.Track track;
                if (_hildirBossChest.TryGetValue(c, out chest) && _catalog.HildirByChest.TryGetValue(chest, out track))
                {
                    return track;
                }
            }
            return null;
        }

        private string _minPerBiomeRaw;

        /// <summary>
        /// Unlike AllowedMusic, SailingAlwaysOn needs the exact track name, ignoring case; the set
        /// is rebuilt when the text changes.
        /// </summary>
        private bool SailingKept(string musicName)
        {
            if (_sailKeptRaw != _sailKeep.Value)
            {
                _sailKeptRaw = _sailKeep.Value;
                _sailKept.Clear();
                foreach (string j in SplitList(_sailKeptRaw))
                {
                    _sailKept.Add(j);
                }
            }
            return _sailKept.Contains(musicName);
        }

        /// <summary>
        /// A storm is any environment whose name contains one of the StormEnvironments words,
        /// ignoring case; no environment or no name means no storm.
        /// </summary>
        private bool IsStorm()
        {
            EnvSetup env = Refl.CurrentEnv();
            if (env == null || string.IsNullOrEmpty(env.m_name))
            {
                return false;
            }
            foreach (string word in SplitList(_stormEnvs.Value))
            {
                if (env.m_name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // A key counts as a global key or as the player's unique key.
        private static bool HasKey(Player p, string key)
        {
            // Empty or null keys never count.
            return !string.IsNullOrEmpty(key) && (ZoneSystem.instance.GetGlobalKey(key) || p.HaveUniqueKey(key));
        }

        /// <summary>
        /// Parses MinEnemiesPerBiome when its text changes: comma-separated Biome:count pairs,
        /// names matched to biome enum names ignoring case. Pairs without a name or with a
        /// non-number are skipped, and the first pair for a biome wins. Example:
        /// "Plains:6,Plains:2" gives 6 in Plains; a biome without a pair uses MinEnemies.
        /// </summary>
        private int MinEnemiesFor(Heightmap.Biome biome)
        {
            if (_minPerBiomeRaw != _minPerBiome.Value)
            {
                _minPerBiomeRaw = _minPerBiome.Value;
                _minPerBiomeMap.Clear();
                foreach (string pair in SplitList(_minPerBiomeRaw))
                {
                    int i = pair.IndexOf(':');
                    int n;
                    if (i <= 0 || !int.TryParse(pair.Substring(i + 1).Trim(), out n))
                    {
                        continue;
                    }
                    string name = pair.Substring(0, i).Trim();
                    foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
                    {
                        if (string.Equals(name, b.ToString(), StringComparison.OrdinalIgnoreCase) &&
                            !_minPerBiomeMap.ContainsKey((int)b))
                        {
                            _minPerBiomeMap[(int)b] = n;
                        }
                    }
                }
            }
            int value;
            return _minPerBiomeMap.TryGetValue((int)biome, out value) ? value : _minEnemies.Value;
        }

        /// <summary>
        /// Biome sets parsed by InBiomeList, one per distinct list text, kept for the life of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> s_biomeLists =
            new Dictionary<string, HashSet<int>>();

        /// <summary>
        /// Splits on commas, trims and drops empty parts; null gives an empty list. Example: "
        /// Troll, ,Lox" gives Troll and Lox.
        /// </summary>
        private static List<string> SplitList(string raw)
        {
            var list = new List<string>();
            foreach (string part in (raw ?? "").Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0)
                {
                    list.Add(t);
                }
            }
            return list;
        }

        // Parsed biome sets are cached per raw list.
        private static bool InBiomeList(string raw, Heightmap.Biome biome)
        {
            raw = raw ?? "";
            HashSet<int> set;
            if (!s_biomeLists.TryGetValue(raw, out set))
            {
                set = new HashSet<int>();
                // Names that match no biome add nothing, so a misspelt biome is ignored.
                foreach (string name in SplitList(raw))
                {
                    foreach (Heightmap.Biome c in Enum.GetValues(typeof(Heightmap.Biome)))
                    {
                        if (string.Equals(name, c.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            set.Add((int)c);
                        }
                    }
                }
                s_biomeLists[raw] = set;
            }
            return set.Contains((int)biome);
        }

        /// <summary>
        /// Treats any position above 3000 m as an interior, judged by the player's height or,
        /// without a player, the main camera's; with neither it is false.
        /// </summary>
        private static bool InInterior()
        {
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                return p.transform.position.y > 3000f;
            }
            Camera cam = Camera.main;
            return cam != null && cam.transform.position.y > 3000f;
        }

        private string[] _keys = new string[0];

        /// <summary>
        /// Lower-cases the keywords once per config text and the tested string on each call, then
        /// looks for any keyword as a substring. Example: "boss_eikthyr" contains "boss_" and
        /// passes; empty input never matches.
        /// </summary>
        private bool Matches(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            if (_keysRaw != _keywords.Value)
            {
                _keysRaw = _keywords.Value;
                _keys = (_keysRaw ?? "").ToLowerInvariant().Split(
                    new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < _keys.Length; i++)
                {
                    _keys[i] = _keys[i].Trim();
                }
            }
            string lower = s.ToLowerInvariant();
            foreach (string k in _keys)
            {
                if (k.Length > 0 && lower.Contains(k))
                {
                    return true;
                }
            }
            return false;
        }

        private readonly HashSet<string> _sailKept =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// What BareHome found: no bare home, the game's home theme, or the current biome's theme.
        /// </summary>
        private enum Bare
        {
            None,
            GameHome,
            Biome
        }
    }
}
