/*
 * Builds the soundtrack catalog from the game's live singletons (ZNetScene, EnvMan, MusicMan,
 * ObjectDB, RandEventSystem, Minimap and the bound ZoneSystem). Begin binds a zone system. Step
 * then calls Build once, which fills the public maps with boss, biome, extra and Hildir tracks and
 * then calls BuildEntries. BuildEntries turns the built-in HomeTracks table and those maps into
 * the ordered Entries list, each entry with unlock conditions and an icon. Rows tied to a location
 * keep a null Track until Resolve loads that location's prefab through reflection. Lookup failures
 * are reported through the log delegate given to the constructor, not thrown.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TALTATO.TotemOfSongs;

/// <summary>The soundtrack catalog: the Library's entries, built from the game's
/// music, bosses, biomes and Hildir's quests once the zone system is up.</summary>
internal class OstCatalog
{
    #region declarations
    /// <summary>One playable item.</summary>
    public class Track
    {
        /// <summary>Where the music comes from.</summary>
        public string Label;

        /// <summary>The music entry name.</summary>
        public string Name;

        /// <summary>The clips to play.</summary>
        public AudioClip[] Clips;

        /// <summary>The music's volume.</summary>
        public float Volume;
    }

    /// <summary>The kind of an unlock condition.</summary>
    public enum CondKind
    {
        /// <summary>
        /// Value meaning per kind, as set in Conds and KeyConds: Key holds a global key from a boss
        /// defeat or a Hildir chest, Biome holds BiomeSector's biome name, Material and Recipe hold
        /// an item or piece name token, and Always holds an empty string.
        /// </summary>
        Key,
        Biome,
        Material,
        Recipe,
        Always
    }

    /// <summary>One rule of an entry's unlock.</summary>
    public class Cond
    {
        /// <summary>
        /// Kind decides how Value is read; see the kinds above for what each one carries.
        /// </summary>
        public CondKind Kind;
        public string Value;
    }

    /// <summary>A song as the Library lists it.</summary>
    public class Entry
    {
        /// <summary>The track's name.</summary>
        public string Id;

        /// <summary>The short title. For bosses, the fight's name.</summary>
        public string Short;

        /// <summary>The full title. For bosses, the fight's name.</summary>
        public string Title;

        /// <summary>Where the track plays.</summary>
        public string Where;

        /// <summary>The prefab name of a location, resolved into Track by Resolve.
        /// Null when Track was known at build.</summary>
        public string Location;

        /// <summary>The clip name.</summary>
        public string Clip;

        /// <summary>Which biome this music belongs to.</summary>
        public Heightmap.Biome Biome;

        /// <summary>null only while Location is unresolved.</summary>
        public Track Track;

        /// <summary>The entry's icon, or null.</summary>
        public Sprite Icon;

        /// <summary>Resolving once found nothing; never tried twice.</summary>
        public bool Failed;

        /// <summary>The unlock conditions.</summary>
        public List<Cond> Conds;
    }

    /// <summary>One row of the built-in track list.</summary>
    private class Row
    {
        /// <summary>
        /// Heightmap.Biome.None marks the home row, which BuildEntries adds before walking
        /// BiomeOrder; any other biome places the row under that biome.
        /// </summary>
        public Heightmap.Biome Biome;
        /// <summary>
        /// The clip name is looked up case-insensitively in _byClip, and it is also the key that
        /// stops a second row or entry with the same clip from being listed.
        /// </summary>
        public string Clip;
        /// <summary>
        /// A null Short makes AddRow take the boss's localized name (or a prettified track name)
        /// for the short title and the full title, and build Where from it.
        /// </summary>
        public string Short, Title, Where;

        /// <summary>biome, always, boss:prefab, hildir:chest, item:prefab, recipe:prefab,
        /// piece:prefab, uses:prefab or trader:prefab; "|" separates several.</summary>
        public string Unlock;

        /// <summary>enemy, @creature, pin:Type, trader:prefab, ~text or an item prefab;
        /// "|" lists fallbacks.</summary>
        public string Icon;

        /// <summary>A location's prefab name; the clip comes out of it.</summary>
        public string Location;
    }

    /// <summary>
    /// Builds a Row from positional arguments; the location defaults to null, so such a row is
    /// dropped unless its clip is found in MusicMan's clips.
    /// </summary>
    private static Row R(
        Heightmap.Biome b, string clip, string shortTitle, string title, string where, string unlock,
        string icon, string location = null) =>
        new Row
        {
            Biome = b, Clip = clip, Short = shortTitle, Title = title, Where = where,
            Unlock = unlock, Icon = icon, Location = location
        };

    /// <summary>The Mistlands night music, or null.</summary>
    public Track MistNight;

    /// <summary>Set once the catalog has been built.</summary>
    public bool Done;

    /// <summary>The Library's biome order.</summary>
    public static readonly Heightmap.Biome[] BiomeOrder =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
        Heightmap.Biome.Ocean
    };

    /// <summary>Hildir's quest chests by biome.</summary>
    private static readonly Dictionary<string, Heightmap.Biome> HildirBiome =
        new Dictionary<string, Heightmap.Biome>(System.StringComparer.OrdinalIgnoreCase)
        {
            {"chest_hildir1", Heightmap.Biome.BlackForest},
            {"chest_hildir2", Heightmap.Biome.Mountain},
            {"chest_hildir3", Heightmap.Biome.Plains}
        };

    /// <summary>
    /// Short biome aliases used only to keep the HomeTracks rows compact; each is the plain enum
    /// value.
    /// </summary>
    private const Heightmap.Biome Me = Heightmap.Biome.Meadows;
    private const Heightmap.Biome Bf = Heightmap.Biome.BlackForest;
    private const Heightmap.Biome Sw = Heightmap.Biome.Swamp;
    private const Heightmap.Biome Mo = Heightmap.Biome.Mountain;
    private const Heightmap.Biome Pl = Heightmap.Biome.Plains;
    private const Heightmap.Biome Mi = Heightmap.Biome.Mistlands;
    private const Heightmap.Biome As = Heightmap.Biome.AshLands;
    private const Heightmap.Biome Dn = Heightmap.Biome.DeepNorth;
    private const Heightmap.Biome Oc = Heightmap.Biome.Ocean;

    /// <summary>
    /// The home row's clip, kept internal so other code can refer to the same name.
    /// </summary>
    internal const string GameHomeClip = "HomeBase";

    /// <summary>
    /// Within a biome, entries come out in this table's order, because BuildEntries walks the whole
    /// table once per biome. A row whose clip is unknown and whose location the zone system does
    /// not list is logged and skipped. The FrozenKing row has null titles, so it takes the boss's
    /// localized name. Rows with a location and no known clip get an Entry with Track null until
    /// Resolve runs.
    /// </summary>
    private static readonly Row[] HomeTracks =
    {
        R(Heightmap.Biome.None, GameHomeClip, "Home - A place to enjoy", "Home - A place to enjoy",
            "The game plays it when you are safe at home.", "always", "pin:Icon1"),

        //// Meadows.
        R(Me, "Meadows(day)", "A place to rest", "The Meadows - A place to rest",
            "Plays in the Meadows.", "biome", "enemy"),
        R(Me, "Meadows - Village & Farm", "Village & Farm - A sigh of human life",
            "Meadows - Village & Farm - A sigh of human life",
            "Plays at the villages and farms of the Meadows.", "item:QueenBee", "QueenBee",
            "WoodVillage1"),
        R(Me, "Meadows - Hildir", "Hildir's tiny emporium of costume changes",
            "Hildir's tiny emporium of costume changes",
            "Plays at Hildir's camp.", "trader:Hildir", "chest_hildir1|trader:Hildir", "Hildir_camp"),
        R(Me, "ForestIsMovingLv1", "The Forest is moving (level 1)",
            "The Forest is moving (level 1)", "Raid music, level 1 of 4.",
            "boss:Eikthyr", "@Greydwarf"),
        R(Me, "Battle 1 - Eikthyr", "Eikthyr rides", "Eikthyr rides",
            "The fight against Eikthyr.", "boss:Eikthyr", "@Eikthyr"),
        
        //// Black Forest.
        R(Bf, "Black Forest(day)", "The darkness", "Black Forest - The darkness",
            "Plays in the Black Forest.", "biome", "enemy"),
        R(Bf, "ForestCrypt", "The Forest Crypt", "The Forest Crypt",
            "Plays in the Burial Chambers of the Black Forest.", "uses:SurtlingCore", "SurtlingCore"),
        R(Bf, "Black Forest - Greydwarf Camp", "Greydwarf Camp - Smoking soil, moss and bones",
            "Greydwarf Camp - Smoking soil, moss and bones",
            "Plays at Greydwarf camps.", "item:AncientSeed", "AncientSeed", "Greydwarf_camp1"),
        R(Bf, "Black Forest - Haldor", "The wandering adventures of Haldor and Halstein",
            "The wandering adventures of Haldor and Halstein",
            "Plays at Haldor's camp.", "trader:Haldor", "BeltStrength|Coins", "Vendor_BlackForest"),
        R(Bf, "ForestIsMovingLv2", "The Forest is moving (level 2)",
            "The Forest is moving (level 2)", "Raid music, level 2 of 4.",
            "boss:gd_king", "@Skeleton"),
        R(Bf, "Black Forest - Smouldering Tomb", "Smouldering Tomb",
            "Black Forest - Smouldering Tomb",
            "Plays in the Smouldering Tomb, Hildir's Black Forest dungeon.",
            "hildir:chest_hildir1", "@Skeleton_Hildir"),
        R(Bf, "Battle 2 - Elder", "Elder Awakens", "Elder Awakens",
            "The fight against The Elder.", "boss:gd_king", "@gd_king"),

        //// Swamps.
        R(Sw, "Swamps", "Sunken Water", "The Swamps - Sunken Water",
            "Plays in the Swamp.", "biome", "enemy"),
        R(Sw, "Swamps - Bogwitch v2", "The Dance of the Witch in the Bog",
            "The Dance of the Witch in the Bog",
            "Plays at the Bog Witch's camp.", "trader:BogWitch", "@Kvastur|trader:BogWitch", "BogWitch_Camp"),
        R(Sw, "ForestIsMovingLv3", "The Forest is moving (level 3)",
            "The Forest is moving (level 3)", "Raid music, level 3 of 4.",
            "boss:Bonemass", "@Draugr"),
        R(Sw, "Boss 3 Bonemass", "Bonemass Defiles", "Bonemass Defiles",
            "The fight against Bonemass.", "boss:Bonemass", "@Bonemass"),
        
        //// Mountains.
        R(Mo, "Mountains", "High Territory", "The Mountains - High Territory",
            "Plays in the Mountains.", "biome", "enemy"),
        R(Mo, "Mountains - Abandoned cottages", "Abandoned Cottages",
            "Mountains - Abandoned Cottages",
            "Plays at the abandoned cabins of the Mountains.", "item:Onion", "@Wolf", "AbandonedLogCabin02"),
        R(Mo, "Mountain Cave Sanctum", "The red inner sanctum", "Mountains - The red inner sanctum",
            "Plays in the shrine rooms of the Frost Caves.", "hildir:chest_hildir2", "@Fenring_Cultist_Hildir"),
        R(Mo, "Mountains - Howling cavern", "Howling Cavern", "Mountains - Howling Cavern",
            "Plays in the Howling Cavern, Hildir's Mountain dungeon.",
            "item:JuteRed", "@Fenring_Cultist|@Fenring_Cultist_Hildir"),
        R(Mo, "Boss 4 Mother", "Moder Protects", "Moder Protects", "The fight against Moder.",
            "boss:Dragon", "@Dragon"),
        
        //// Plains.
        R(Pl, "Plains", "Farmstead", "The Plains - Farmstead",
            "Plays in the Plains.", "biome", "enemy"),
        R(Pl, "Plains - Fuling Camp", "Fuling Encampment - The horde under attack",
            "Fuling Encampment - The horde under attack",
            "Plays at Fuling villages.", "recipe:BreadDough|recipe:Bread", "@Goblin", "GoblinCamp2"),
        R(Pl, "Plains - Stone Henges", "Stone Henges - Stones of Morning Darkness",
            "Plains - Stone Henges - Stones of Morning Darkness",
            "Plays at the stone circles of the Plains.", "biome", "Flax", "StoneHenge1"),
        R(Pl, "ForestIsMovingLv4", "The Forest is moving (level 4)",
            "The Forest is moving (level 4)", "Raid music, level 4 of 4.",
            "boss:GoblinKing", "@GoblinBrute|@Goblin"),
        R(Pl, "Plains - Sealed Tower", "Sealed Tower", "Plains - Sealed Tower",
            "Plays in the Sealed Tower, Hildir's Plains dungeon.", "hildir:chest_hildir3",
            "@GoblinShaman_Hildir|@GoblinBrute_Hildir"),
        R(Pl, "Boss 5 Yagluth", "Yagluth Reigns", "Yagluth Reigns",
            "The fight against Yagluth.", "boss:GoblinKing", "@GoblinKing"),
        
        //// Mistlands.
        R(Mi, "Mistlands", "Unveiling distant memories", "Mistlands - Unveiling distant memories",
            "Plays in the Mistlands.", "biome", "enemy"),
        R(Mi, "Mistlands - Dvergr Excavation Site",
            "Dvergr Excavation Site - Unearthing the past",
            "Mistlands - Dvergr Excavation Site - Unearthing the past",
            "Plays at Dvergr excavation sites.", "piece:piece_sapcollector", "@Dverger|@DvergerMage|DvergrNeedle",
            "Mistlands_Excavation1"),
        R(Mi, "Mistlands - Dvergr Tower", "Dvergr Tower - Magic brewing",
            "Mistlands - Dvergr Tower - Magic brewing",
            "Plays at Dvergr towers and lighthouses.", "piece:piece_sapcollector", "@Dverger|@DvergerMage|DvergrNeedle",
            "Mistlands_GuardTower1_new"),
        R(Mi, "Boss 6 Queen Ambience", "Kneel to The Seeker Queen (ambient)",
            "Mistlands - Kneel to The Seeker Queen (ambient)", "The quiet version of The Queen's theme.",
            "boss:SeekerQueen", "@Seeker"),
        R(Mi, "Boss 6 Queen", "Kneel to The Seeker Queen",
            "Mistlands - Kneel to The Seeker Queen", "The fight against The Queen.",
            "boss:SeekerQueen", "@SeekerQueen"),
        
        //// Ashlands.
        R(As, "Ashlands", "Transformed by Fire", "Ashlands - Transformed by Fire",
            "Plays in the Ashlands.", "biome", "enemy"),
        R(As, "Sailing Ashlands", "The Dangers of sailing", "The Dangers of sailing to Ashlands",
            "Plays while sailing to the Ashlands.", "biome", "@BonemawSerpent"),
        R(As, "Ashlands - Ruins 1", "Ruins 1 - Where every choice was made of stone",
            "Ashlands' Ruins 1 - Where every choice was made of stone",
            "Plays at charred ruins.", "uses:Vineberry", "Vineberry", "CharredRuins1"),
        R(As, "Ashlands - Ruins 2", "Ruins 2 - Soaring high, come laying low",
            "Ashlands' Ruins 2 - Soaring high, come laying low",
            "Plays at ruined towers.", "uses:Vineberry", "Vineberry", "CharredTowerRuins2"),
        R(As, "Ashlands - Ruins 3", "Ruins 3 - For all who lived here",
            "Ashlands' Ruins 3 - For all who lived here",
            "Plays at the large ruins and fortress ruins.", "uses:Vineberry", "Vineberry", "FortressRuins"),
        R(As, "Ashland - Fortress", "Fortress - These stones have witnessed more than most ever will",
            "Ashlands' Fortress - These stones have witnessed more than most ever will",
            "Plays at the Charred Fortress.",
            "item:GemstoneBlue|item:GemstoneGreen|item:GemstoneRed",
            "GemstoneRed|GemstoneBlue", "CharredFortress"),
        R(As, "Boss 7 Fader", "Fader Beckons", "Fader Beckons", "The fight against Fader.",
            "boss:Fader", "@Fader"),
        
        //// Deep North.
        R(Dn, "Deep North", "Deep North", "Deep North", "Plays in the Deep North.",
            "biome", "enemy"),
        R(Dn, "Deep North - Timberhall Village", "Timberhall Village", "Deep North - Timberhall Village",
            "Plays at Timberhall villages.", "biome", "enemy", "NorthVillage"),
        R(Dn, "Deep North - MemorialSite", "Memorial Site", "Deep North - Memorial Site",
            "Plays at the memorial sites.", "biome", "enemy", "NorthMemorialPlace"),
        R(Dn, "Deep North - Morkhalla", "Mörkhalla", "Deep North - Mörkhalla",
            "Plays in Mörkhalla.", "biome", "enemy"),
        R(Dn, "Deep North - WindingTunnels", "Winding Tunnels", 
            "Deep North - Winding Tunnels", 
            "Plays in the winding tunnels of the Deep North.", "biome", "enemy"),
        R(Dn, "JotunInvasion", "Jotun Invasion", "Deep North - Jotun Invasion",
            "Plays during the Jotun invasion of Mörkhalla.", "biome", "enemy"),
        R(Dn, "Boss 8 FrozenKing", null, null,
            null, "boss:FrozenKing", "~crownofvalheim|~crown|@FrozenKing"),
        
        //// Ocean.
        R(Oc, "Sailing4", "Out for a sailing adventure", "Out for a sailing adventure",
            "Plays while sailing.", "biome", "enemy")
    };

    /// <summary>A biome's creature whose trophy is the biome's enemy icon; "|" lists
    /// fallbacks.</summary>
    private static readonly Dictionary<Heightmap.Biome, string> BiomeEnemy =
        new Dictionary<Heightmap.Biome, string>
        {
            {Heightmap.Biome.Meadows, "Deer"}, {Heightmap.Biome.BlackForest, "Greydwarf_Elite"},
            {Heightmap.Biome.Swamp, "Blob"}, {Heightmap.Biome.Mountain, "Hatchling"},
            {Heightmap.Biome.Plains, "GoblinShaman"}, {Heightmap.Biome.Mistlands, "SeekerBrute"},
            {Heightmap.Biome.AshLands, "Charred_Melee"}, {Heightmap.Biome.DeepNorth, "Moose|~moose"},
            {Heightmap.Biome.Ocean, "Serpent"}
        };

    /// <summary>A biome's icon spec that replaces its boss's trophy; "|" lists fallbacks, as a prefab name or "~" part of one.</summary>
    private static readonly Dictionary<Heightmap.Biome, string> BossMark = new Dictionary<Heightmap.Biome, string>
        {
            {Heightmap.Biome.DeepNorth, "~crownofvalheim|~crown"}
        };

    /// <summary>The music entry resolved into MistNight.</summary>
    public static string MistNightMusic = "boss_queen_ambience";

    /// <summary>Extra tracks per biome: "biome:name,name;...". "@x" takes a
    /// location's music instead.</summary>
    public static string BiomeCombatMusic =
        "Meadows:CombatEventL1;BlackForest:forestcrypt,CombatEventL2;Swamp:CombatEventL3;" +
        "Mountain:frostcaves;Plains:@GoblinCamp2,CombatEventL4;Mistlands:boss_queen_ambience;" +
        "AshLands:@CharredFortress,sailing_ashlands;" +
        "DeepNorth:deepnorth_windingtunnels,deepnorth_morkhalla,JotunInvasion";

    /// <summary>Hildir's quest chests and their dungeon music.</summary>
    public static string HildirMusic =
        "chest_hildir1:forestcrypthildir;chest_hildir2:frostcaveshildir;chest_hildir3:plainstower";

    /// <summary>
    /// Boss prefab name to the biome it belongs to; Build reads each prefab's Character for its
    /// boss event, defeat key and display name.
    /// </summary>
    private static readonly Dictionary<string, Heightmap.Biome> BossPrefabs =
        new Dictionary<string, Heightmap.Biome>
        {
            {"Eikthyr", Heightmap.Biome.Meadows}, {"gd_king", Heightmap.Biome.BlackForest},
            {"Bonemass", Heightmap.Biome.Swamp}, {"Dragon", Heightmap.Biome.Mountain},
            {"GoblinKing", Heightmap.Biome.Plains}, {"SeekerQueen", Heightmap.Biome.Mistlands},
            {"Fader", Heightmap.Biome.AshLands}, {"FrozenKing", Heightmap.Biome.DeepNorth}
        };

    /// <summary>
    /// Receives every "not found" message from building and resolving; nothing in this class throws
    /// on a missing asset except through calls it does not catch.
    /// </summary>
    private readonly System.Action<string> _log;
    /// <summary>
    /// Null until Begin; Step does nothing while it is null, and HasLocation and LocationTrack read
    /// its m_locations.
    /// </summary>
    private ZoneSystem _zs;
    #endregion declarations


    #region public members

    /// <summary>Biome --> its extra tracks, from BiomeCombatMusic.</summary>
    public readonly Dictionary<Heightmap.Biome, List<Track>> BiomeTracks =
        new Dictionary<Heightmap.Biome, List<Track>>();

    /// <summary>Biome --> its bosses' (defeat key, track).</summary>
    public readonly Dictionary<Heightmap.Biome, List<KeyValuePair<string, Track>>> Bosses =
        new Dictionary<Heightmap.Biome, List<KeyValuePair<string, Track>>>();

    /// <summary>Hildir's quest keys and their dungeon tracks.</summary>
    public readonly List<KeyValuePair<string, Track>> Hildir = new List<KeyValuePair<string, Track>>();

    /// <summary>Hildir's chest prefab name --> its first dungeon track.</summary>
    public readonly Dictionary<string, Track> HildirByChest =
        new Dictionary<string, Track>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Every music name listed in HildirMusic.</summary>
    public readonly HashSet<string> HildirMusicNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Boss prefab name --> its defeat key.</summary>
    public readonly Dictionary<string, string> BossKeyByPrefab =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Every boss event's name.</summary>
    public readonly HashSet<string> BossEventNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Boss prefab name --> (defeat key, track).</summary>
    public readonly Dictionary<string, KeyValuePair<string, Track>> BossByPrefab =
        new Dictionary<string, KeyValuePair<string, Track>>();

    /// <summary>Each biome's own music.</summary>
    public readonly Dictionary<Heightmap.Biome, Track> BiomeMusic = new Dictionary<Heightmap.Biome, Track>();

    /// <summary>Each biome's bosses' defeat keys.</summary>
    public readonly Dictionary<Heightmap.Biome, List<string>> BiomeBossKeys =
        new Dictionary<Heightmap.Biome, List<string>>();

    /// <summary>The Library's entries, in order.</summary>
    public readonly List<Entry> Entries = new List<Entry>();

    /// <summary>Each biome's icon: its boss's trophy, or BossMark's.</summary>
    public readonly Dictionary<Heightmap.Biome, Sprite> BiomeIcons = new Dictionary<Heightmap.Biome, Sprite>();

    /// <summary>Each biome's enemy icon, its trophy.</summary>
    public readonly Dictionary<Heightmap.Biome, Sprite> EnemyIcons = new Dictionary<Heightmap.Biome, Sprite>();

    /// <summary>Chest item prefab name --> the global key it sets.</summary>
    private Dictionary<string, string> _chestKeys = new Dictionary<string, string>();

    /// <summary>Boss track --> the boss's localized name.</summary>
    private readonly Dictionary<Track, string> _bossNames = new Dictionary<Track, string>();

    /// <summary>Boss prefab name --> the boss's localized name.</summary>
    private readonly Dictionary<string, string> _bossNameByPrefab =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Track --> its boss's trophy icon, for boss cards.</summary>
    private readonly Dictionary<Track, Sprite> _bossIcons = new Dictionary<Track, Sprite>();

    /// <summary>Track --> the Hildir chest item that plays it.</summary>
    private readonly Dictionary<Track, string> _hildirChest = new Dictionary<Track, string>();

    /// <summary>Clip name --> its track.</summary>
    private readonly Dictionary<string, Track> _byClip = new Dictionary<string, Track>(
        System.StringComparer.OrdinalIgnoreCase);
    #endregion public members


    #region Constructor

    /// <summary>
    /// Only stores the logger; no game data is read until Begin and Step run.
    /// </summary>
    public OstCatalog(System.Action<string> log) => _log = log;

    #endregion Constructor


    #region Implementation

    /// <summary>Whether this build's data is for this zone system instance.</summary>
    public bool IsFor(ZoneSystem zs) => _zs == zs;

    /// <summary>Binds the catalog to this zone-system instance.</summary>
    public void Begin(ZoneSystem zs)
    {
        // Only rebinds the instance; Done and every built map are left as they are, so an earlier
        // build stays in place.
        _zs = zs;
    }

    /// <summary>Build the catalog once the zone system is available, then do nothing on later steps.</summary>
    public void Step(int unused)
    {
        // Done is set before Build runs, so if Build throws, later steps still return here and the
        // build is not retried.
        if (Done || _zs == null)
            return;
        Done = true;
        Build();
    }

    private void Build()
    {
        // For each boss: find its Character, record its event, biome icon and defeat key, then
        // find its music. A boss with no Character or no boss event is logged and contributes
        // nothing at all.
        foreach (KeyValuePair<string, Heightmap.Biome> boss in BossPrefabs)
        {
            GameObject o = ZNetScene.instance.GetPrefab(boss.Key);
            Character c = o != null ? o.GetComponent(typeof(Character)) as Character : null;
            if (c == null || string.IsNullOrEmpty(c.m_bossEvent))
            {
                _log("boss " + boss.Key + ": prefab/event not found");
                continue;
            }

            BossEventNames.Add(c.m_bossEvent);

            // The first boss of a biome that has a trophy sets the biome's icon; BossMark entries
            // later overwrite it in BuildEntries.
            if (!BiomeIcons.ContainsKey(boss.Value))
            {
                Sprite icon = TrophyIcon(o);
                if (icon != null)
                    BiomeIcons[boss.Value] = icon;
            }

            // An empty defeat key still lets the boss get a track below, but KeyConds later drops
            // the null key, so AddEntry sees no conditions and lists no card for that boss.
            string key = c.m_defeatSetGlobalKey;
            if (!string.IsNullOrEmpty(key))
            {
                BossKeyByPrefab[boss.Key] = key;
                List<string> ks;
                if (!BiomeBossKeys.TryGetValue(boss.Value, out ks))
                    BiomeBossKeys[boss.Value] = ks = new List<string>();
                ks.Add(key);
            }

            // First tries a music entry named exactly like the boss event; only if none exists
            // does it fall back to the event's m_forceMusic.
            Track track = MusicTrack(c.m_bossEvent, boss.Key);
            if (track == null)
            {
                RandomEvent ev = FindEvent(c.m_bossEvent);
                if (ev != null)
                    track = MusicTrack(ev.m_forceMusic, boss.Key);
            }

            if (track == null)
            {
                _log("boss " + boss.Key + ": no music for event '" + c.m_bossEvent + "'");
                continue;
            }

            // The fight's name, localized at catalog build, for the Library's card.
            if (Localization.instance != null && !string.IsNullOrEmpty(c.m_name))
                _bossNames[track] = _bossNameByPrefab[boss.Key] = Localization.instance.Localize(c.m_name); // "$enemy_eikthyr" --> "Eikthyr"

            // The boss's trophy icon, for the boss card only.
            Sprite bicon = TrophyIcon(o);
            if (bicon != null)
                _bossIcons[track] = bicon;

            // The same Track instance goes into Bosses and BossByPrefab, which is what lets
            // _bossNames and _bossIcons, keyed by that instance, match it later.
            List<KeyValuePair<string, Track>> l;
            if (!Bosses.TryGetValue(boss.Value, out l))
                Bosses[boss.Value] = l = new List<KeyValuePair<string, Track>>();
            l.Add(new KeyValuePair<string, Track>(key, track));
            BossByPrefab[boss.Key] = new KeyValuePair<string, Track>(key, track);
        }

        // The first BiomeEnvSetup seen for a biome wins; its day music is preferred, then morning,
        // then evening.
        foreach (BiomeEnvSetup env in EnvMan.instance.m_biomes)
        {
            if (env == null || BiomeMusic.ContainsKey(env.m_biome))
                continue;
            Track track = MusicTrack(env.m_musicDay, "biome " + env.m_biome) ??
                          MusicTrack(env.m_musicMorning, "biome " + env.m_biome) ??
                          MusicTrack(env.m_musicEvening, "biome " + env.m_biome);
            if (track != null)
                BiomeMusic[env.m_biome] = track;
        }

        // ParseMap splits the config, for example "Plains:@GoblinCamp2,CombatEventL4" into key
        // Plains with ["@GoblinCamp2", "CombatEventL4"]; an unknown biome name is logged and
        // skipped whole.
        foreach (KeyValuePair<string, List<string>> kv in ParseMap(BiomeCombatMusic))
        {
            Heightmap.Biome biome;
            if (!TryBiome(kv.Key, out biome))
            {
                _log("biome tracks: unknown biome '" + kv.Key + "'");
                continue;
            }

            foreach (string name in kv.Value)
            {
                // A leading "@" loads the named location's music instead of a MusicMan entry,
                // which reads the zone system's location prefab.
                Track track = name.StartsWith("@")
                    ? LocationTrack(name.Substring(1))
                    : MusicTrack(name, "biome " + biome);
                if (track == null)
                {
                    _log("biome tracks [" + biome + "]: '" + name + "' not found");
                    continue;
                }

                List<Track> l;
                if (!BiomeTracks.TryGetValue(biome, out l))
                    BiomeTracks[biome] = l = new List<Track>();
                l.Add(track);
            }
        }

        // Kept in _chestKeys as well, because Conds resolves "hildir:" unlock rules through the
        // same map when BuildEntries runs.
        Dictionary<string, string> keys = _chestKeys = HildirChestKeys();
        foreach (KeyValuePair<string, List<string>> kv in ParseMap(HildirMusic))
        {
            foreach (string n in kv.Value)
                HildirMusicNames.Add(n);
            // Only the first listed music of a chest is kept here, and it is kept even when the
            // chest has no quest key below.
            if (!HildirByChest.ContainsKey(kv.Key) && kv.Value.Count > 0)
            {
                Track t = MusicTrack(kv.Value[0], "hildir " + kv.Key);
                if (t != null)
                    HildirByChest[kv.Key] = t;
            }

            string key;
            // Without a global key for the chest, none of its music goes into Hildir, so no Hildir
            // dungeon entries are generated for it.
            if (!keys.TryGetValue(kv.Key, out key) || string.IsNullOrEmpty(key))
            {
                _log("hildir " + kv.Key + ": no quest key found");
                continue;
            }

            foreach (string name in kv.Value)
            {
                Track track = MusicTrack(name, "hildir " + kv.Key);
                if (track == null)
                {
                    _log("hildir " + kv.Key + ": music '" + name + "' not found");
                    continue;
                }

                // _hildirChest maps this track instance back to its chest, which BuildEntries uses
                // with HildirBiome to place the entry under the right biome.
                Hildir.Add(new KeyValuePair<string, Track>(key, track));
                _hildirChest[track] = kv.Key;
            }
        }

        // Looked up separately from the biome maps; a missing entry is only logged and leaves
        // MistNight null.
        MistNight = MusicTrack(MistNightMusic, "mistlands night");
        if (MistNight == null)
            _log("mistlands night: music '" + MistNightMusic + "' not found");

        // Must run last: BuildEntries reads BiomeTracks, Bosses, Hildir, BossKeyByPrefab,
        // _bossNames and _chestKeys, all filled above.
        BuildEntries();
    }

    /// <summary>Builds the Library's entries.</summary>
    private void BuildEntries()
    {
        // Each clip of each named music becomes its own one-clip Track under that music's name;
        // when two entries share a clip name, the first one in MusicMan's list keeps it.
        foreach (MusicMan.NamedMusic nm in MusicMan.instance.m_music)
        {
            if (nm == null || nm.m_clips == null)
                continue;
            foreach (AudioClip c in nm.m_clips)
            {
                if (c != null && !_byClip.ContainsKey(c.name))
                    _byClip[c.name] = new Track { Label = "music=" + nm.m_name, Name = nm.m_name, Clips = new[] { c }, Volume = nm.m_volume };
            }
        }

        // Adds the extra tracks' first clips that MusicMan does not name, such as clips taken from
        // a location's emitter, so rows can find them by clip.
        foreach (List<Track> l in BiomeTracks.Values)
        {
            foreach (Track t in l)
                if (t.Clips[0] != null && !_byClip.ContainsKey(t.Clips[0].name))
                    _byClip[t.Clips[0].name] = t;
        }

        // Each "|" part is tried in order; for DeepNorth, "Moose" is an exact prefab and "~moose"
        // any character prefab whose name contains it.
        foreach (KeyValuePair<Heightmap.Biome, string> kv in BiomeEnemy)
        {
            Sprite icon = null;
            foreach (string sp in kv.Value.Split('|'))
            {
                if ((icon = TrophyIcon(Creature(sp.Trim()))) != null)
                    break;
            }

            if (icon != null)
                EnemyIcons[kv.Key] = icon;
            else
                _log("biome " + kv.Key + ": no trophy for '" + kv.Value + "'");
        }

        // Runs after the boss loop in Build, so a BossMark icon replaces that biome's boss trophy
        // when it resolves.
        foreach (KeyValuePair<Heightmap.Biome, string> kv in BossMark)
        {
            Sprite icon = IconOf(kv.Value, kv.Key);
            if (icon != null)
                BiomeIcons[kv.Key] = icon;
            else
                _log("biome " + kv.Key + ": no icon for '" + kv.Value + "'");
        }

        // Shared by every AddRow and AddEntry call, so each track name and each clip is listed
        // once, by whichever call reaches it first.
        HashSet<string> ids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        HashSet<string> clips = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // HomeBase first: it is the game's home, not any biome's.
        foreach (Row r in HomeTracks)
            if (r.Biome == Heightmap.Biome.None)
                AddRow(ids, clips, r);

        // Per biome the order is: table rows, then the biome's own music and extra tracks, then
        // Hildir dungeons, then boss fights. Rows therefore win over a generated entry with the
        // same clip or name.
        foreach (Heightmap.Biome b in BiomeOrder)
        {
            // The biome's own music and extra tracks key on its bosses' defeat keys.
            List<string> keys = BiomeBossKeys.TryGetValue(b, out List<string> bk) ? bk : null;

            foreach (Row r in HomeTracks)
                if (r.Biome == b)
                    AddRow(ids, clips, r);

            // A biome with no boss defeat key, such as Ocean in BossPrefabs, gets no generated
            // entries for its own music or extra tracks, only its table rows.
            if (keys != null)
            {
                // One conds list object is shared by all entries of this biome, so changing one
                // entry's Conds changes the others.
                List<Cond> conds = KeyConds(keys);
                Track body;
                if (BiomeMusic.TryGetValue(b, out body))
                    AddEntry(ids, clips, b, body, conds, Prettify(body.Name), "The biome's own music.");
                List<Track> tracks;
                if (BiomeTracks.TryGetValue(b, out tracks))
                    foreach (Track t in tracks)
                        AddEntry(ids, clips, b, t, conds, Prettify(t.Name), "Combat music of this mod.");
            }

            // The whole Hildir list is walked for every biome and filtered by chest; a chest
            // missing from HildirBiome never gets an entry.
            foreach (KeyValuePair<string, Track> kv in Hildir)
            {
                string chest;
                Heightmap.Biome hb;
                if (_hildirChest.TryGetValue(kv.Value, out chest) && HildirBiome.TryGetValue(chest, out hb) && hb == b)
                    AddEntry(ids, clips, b, kv.Value, KeyConds(new List<string> { kv.Key }), Prettify(kv.Value.Name), "Plays in one of Hildir's quest dungeons.");
            }

            List<KeyValuePair<string, Track>> bosses;
            if (Bosses.TryGetValue(b, out bosses))
            {
                // Falls back to the prettified music name when the boss had no localized name, for
                // example "boss_queen_ambience" becomes "Boss queen ambience".
                foreach (KeyValuePair<string, Track> kv in bosses)
                {
                    string fight;
                    if (!_bossNames.TryGetValue(kv.Value, out fight))
                        fight = Prettify(kv.Value.Name);
                    Sprite icon;
                    _bossIcons.TryGetValue(kv.Value, out icon);
                    AddEntry(ids, clips, b, kv.Value, KeyConds(new List<string> { kv.Key }), fight, "The fight against " + fight + ".", icon);
                }
            }
        }
    }

    /// <summary>
    /// A row whose clip is already listed is dropped before any lookup, so the first row with a
    /// clip wins.
    /// </summary>
    private void AddRow(HashSet<string> ids, HashSet<string> clips, Row row)
    {
        if (clips.Contains(row.Clip))
            return;
        Track t;
        _byClip.TryGetValue(row.Clip, out t);
        // With no clip match, the row survives only if it names a location the zone system lists;
        // its Track then stays null until Resolve.
        if (t == null)
        {
            if (row.Location == null || !HasLocation(row.Location))
            {
                _log("home track '" + row.Clip + "' not found");
                return;
            }
        }

        // The ID is the music entry's name, so two rows whose clips belong to the same music entry
        // yield one entry; an unresolved location row uses its clip name instead.
        string name = t != null ? t.Name : row.Clip;
        if (ids.Contains(name))
            return;
        ids.Add(name);
        clips.Add(row.Clip);
        string shortTitle = row.Short, title = row.Title, where = row.Where;
        // For a row like "boss:FrozenKing", the text after "boss:" is looked up in
        // _bossNameByPrefab; if it is absent, the prettified track or clip name is used.
        if (shortTitle == null)
        {
            // A boss's own card, not the Valheim clip's name behind it.
            string prefab = row.Unlock.StartsWith("boss:") ? row.Unlock.Substring(5) : "";
            if (!_bossNameByPrefab.TryGetValue(prefab, out shortTitle))
                shortTitle = Prettify(t != null ? t.Name : row.Clip);
            title = shortTitle;
            where = "The fight against " + shortTitle + ".";
        }

        // Location is kept only when no track was found, which is the case Resolve handles.
        Entries.Add(new Entry
        {
            Id = name,
            Short = shortTitle,
            Title = title,
            Where = where,
            Biome = row.Biome,
            Track = t,
            Location = t == null ? row.Location : null,
            Clip = row.Clip,
            Conds = Conds(row),
            Icon = Icon(row)
        });
    }

    /// <summary>Adds a track's entry unless it has no conditions or its name or
    /// clip is listed already.</summary>
    private void AddEntry(
        HashSet<string> ids, HashSet<string> clips, Heightmap.Biome b, Track t, List<Cond> conds,
        string title, string where, Sprite icon = null)
    {
        // An entry needs a named track and at least one condition; generated boss and biome
        // entries whose keys were all empty stop here.
        if (t == null || string.IsNullOrEmpty(t.Name) || conds.Count == 0)
            return;
        // Clips[0] comes from MusicTrack, which only returns a track with a non-null first clip,
        // or from a location emitter whose clip was checked.
        string clip = t.Clips[0].name;
        if (ids.Contains(t.Name) || clips.Contains(clip))
            return;
        ids.Add(t.Name);
        clips.Add(clip);
        Entries.Add(new Entry { Id = t.Name, Short = title, Title = title, Where = where, Biome = b, Track = t, Clip = clip, Conds = conds, Icon = icon });
    }

    /// <summary>A key condition for each non-empty key.</summary>
    private static List<Cond> KeyConds(List<string> keys)
    {
        // Null or empty keys are dropped, so the result can be empty, which AddEntry treats as "do
        // not list".
        List<Cond> l = new List<Cond>();
        foreach (string k in keys)
            if (!string.IsNullOrEmpty(k))
                l.Add(new Cond { Kind = CondKind.Key, Value = k });
        return l;
    }

    /// <summary>A key-free track's unlock: its own biome.</summary>
    private static Cond BiomeCond(Heightmap.Biome b) =>
        new Cond { Kind = CondKind.Biome, Value = BiomeSector.GetBiomeName(b) };

    /// <summary>
    /// Each "|" part adds zero or more conditions; a part that adds none is logged. If no part
    /// matched, the row falls back to its biome, for example "recipe:BreadDough|recipe:Bread" with
    /// neither item found becomes one Biome condition for Plains.
    /// </summary>
    private List<Cond> Conds(Row row)
    {
        List<Cond> l = new List<Cond>();
        foreach (string p in row.Unlock.Split('|'))
        {
            string s = p.Trim();
            // A part without ":" uses the whole text as the kind with an empty value, which is how
            // "biome" and "always" are written.
            int i = s.IndexOf(':');
            string k = i < 0 ? s : s.Substring(0, i);
            string v = i < 0 ? "" : s.Substring(i + 1);
            // The list length before this part is compared afterwards to tell whether this part
            // produced anything.
            int before = l.Count;
            switch (k)
            {
                case "biome":
                    l.Add(BiomeCond(row.Biome));
                    break;
                case "always":
                    l.Add(new Cond { Kind = CondKind.Always, Value = "" });
                    break;
                case "boss":
                    string key;
                    if (BossKeyByPrefab.TryGetValue(v, out key))
                        l.Add(new Cond { Kind = CondKind.Key, Value = key });
                    break;
                case "hildir":
                    if (_chestKeys.TryGetValue(v, out key) && !string.IsNullOrEmpty(key))
                        l.Add(new Cond { Kind = CondKind.Key, Value = key });
                    break;
                case "item":
                    key = ItemName(v);
                    if (key != null)
                        l.Add(new Cond { Kind = CondKind.Material, Value = key });
                    break;
                case "recipe":
                    key = ItemName(v);
                    if (key != null)
                        l.Add(new Cond { Kind = CondKind.Recipe, Value = key });
                    break;
                case "piece":
                    key = PieceName(v);
                    if (key != null)
                        l.Add(new Cond { Kind = CondKind.Recipe, Value = key });
                    break;
                case "uses":
                    // Adds one Recipe condition for every enabled recipe or piece that takes the
                    // item, for example every craft needing SurtlingCore.
                    foreach (string n in UsedBy(v))
                        l.Add(new Cond { Kind = CondKind.Recipe, Value = n });
                    break;
                case "trader":
                    // Every item the trader sells becomes its own Material condition.
                    foreach (ItemDrop d in TraderItems(v))
                        if (d.m_itemData != null && d.m_itemData.m_shared != null)
                            l.Add(new Cond { Kind = CondKind.Material, Value = d.m_itemData.m_shared.m_name });
                    break;
            }

            if (l.Count == before)
                _log("home track '" + row.Clip + "': unlock '" + s + "' not found");
        }

        // Guarantees at least one condition, so no table row is left without an unlock rule.
        if (l.Count == 0)
            l.Add(BiomeCond(row.Biome));
        return l;
    }

    /// <summary>The row's icon; logs when nothing matched.</summary>
    private Sprite Icon(Row row)
    {
        // A null icon is allowed on the entry; it is only logged.
        Sprite icon = IconOf(row.Icon, row.Biome);
        if (icon == null)
            _log("home track '" + row.Clip + "': icon '" + row.Icon + "' not found");
        return icon;
    }

    /// <summary>The "|"-separated spec's first icon in the game, for a biome: enemy |
    /// @creature | pin:Type | trader:Name | ~text | item prefab. Null if
    /// nothing matched.</summary>
    private Sprite IconOf(string specs, Heightmap.Biome biome)
    {
        // "icon|...|icon": first matching wins.
        foreach (string sp in specs.Split('|'))
        {
            // An "enemy" spec reads EnemyIcons, which BuildEntries fills before any row is added,
            // so the biome's trophy is already there.
            string s = sp.Trim();
            Sprite spr = null;
            if (s == "enemy")
                EnemyIcons.TryGetValue(biome, out spr);
            else if (s.StartsWith("@"))
                spr = TrophyIcon(Creature(s.Substring(1)));
            else if (s.StartsWith("pin:"))
                spr = PinIcon(s.Substring(4));
            else if (s.StartsWith("trader:"))
            {
                // A trader's first item with an icon.
                foreach (ItemDrop d in TraderItems(s.Substring(7)))
                    if ((spr = ItemIcon(d.gameObject)) != null)
                        break;
            }
            else if (s.StartsWith("~"))
                spr = ItemIcon(FindItem(s.Substring(1)));
            else
                spr = ItemIcon(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(s) : null);

            // The first spec that yields a sprite wins, for example "chest_hildir1|trader:Hildir"
            // uses the chest item's icon and only falls back to Hildir's wares if the chest has
            // none.
            if (spr != null)
                return spr;
        }

        return null;
    }

    /// <summary>
    /// Returns the item's icon only for a prefab with an ItemDrop whose item data and shared data
    /// are set; anything else gives null.
    /// </summary>
    private static Sprite ItemIcon(GameObject go)
    {
        ItemDrop d = go != null ? go.GetComponent(typeof(ItemDrop)) as ItemDrop : null;
        return d != null && d.m_itemData != null && d.m_itemData.m_shared != null
            ? d.m_itemData.GetIcon()
            : null;
    }

    /// <summary>~text: the first item whose prefab or display name contains the text.</summary>
    private static GameObject FindItem(string text)
    {
        // Items are checked in ObjectDB order; for each item the prefab name is tested before the
        // name token, and the first hit on either is returned.
        if (ObjectDB.instance == null || string.IsNullOrEmpty(text))
            return null;
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            if (go == null)
                continue;
            if (go.name.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return go;
            ItemDrop d = go.GetComponent(typeof(ItemDrop)) as ItemDrop;
            string nm = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_name : null;
            if (nm != null && nm.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return go;
        }

        return null;
    }

    /// <summary>
    /// No minimap or icon list means no pin icon.
    /// </summary>
    private static Sprite PinIcon(string type)
    {
        if (Minimap.instance == null || Minimap.instance.m_icons == null)
            return null;
        Minimap.PinType t;
        try
        {
            // Parsing ignores case, so "icon1" and "Icon1" give the same pin type; a name that is
            // not a pin type throws and is caught as null.
            t = (Minimap.PinType)System.Enum.Parse(typeof(Minimap.PinType), type, true);
        }
        catch (System.Exception)
        {
            return null;
        }

        // The first sprite entry of that pin type is returned.
        foreach (Minimap.SpriteData d in Minimap.instance.m_icons)
            if (d.m_name == t)
                return d.m_icon;
        return null;
    }

    /// <summary>An item's name token, down the same path the icons take: ObjectDB item prefab → its ItemDrop's m_shared.m_name.</summary>
    private static string ItemName(string prefab)
    {
        // Returns the item's name token, not its localized text; a prefab missing from ObjectDB
        // gives null, and Conds logs that rule.
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop d = go != null ? go.GetComponent(typeof(ItemDrop)) as ItemDrop : null;
        return d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_name : null;
    }

    /// <summary>The names of every crafted item or built piece whose recipe takes the item.</summary>
    private static List<string> UsedBy(string itemPrefab)
    {
        // The set removes duplicate names; recipes are scanned first, then every ZNetScene prefab
        // with an enabled Piece, and disabled ones are ignored.
        HashSet<string> names = new HashSet<string>();
        if (ObjectDB.instance != null)
            foreach (Recipe r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData != null && r.m_item.m_itemData.m_shared != null
                    && Needs(r.m_resources, itemPrefab))
                    names.Add(r.m_item.m_itemData.m_shared.m_name);
        if (ZNetScene.instance != null)
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                Piece p = go != null ? go.GetComponent(typeof(Piece)) as Piece : null;
                if (p != null && p.m_enabled && !string.IsNullOrEmpty(p.m_name) && Needs(p.m_resources, itemPrefab))
                    names.Add(p.m_name);
            }
        return new List<string>(names);
    }

    /// <summary>Whether a requirement list asks for one prefab's item.</summary>
    private static bool Needs(Piece.Requirement[] resources, string itemPrefab)
    {
        // Matches the requirement item's prefab name exactly, with case, against the given prefab
        // name.
        if (resources == null)
            return false;
        foreach (Piece.Requirement rq in resources)
            if (rq != null && rq.m_resItem != null && rq.m_resItem.name == itemPrefab)
                return true;
        return false;
    }

    /// <summary>A piece's name token, down the same path the icons take: ZNetScene prefab → its Piece's m_name.</summary>
    private static string PieceName(string prefab)
    {
        // A prefab without a Piece or with an empty name gives null.
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        Piece p = go != null ? go.GetComponent(typeof(Piece)) as Piece : null;
        return p != null && !string.IsNullOrEmpty(p.m_name) ? p.m_name : null;
    }
    #endregion Implementation


    #region Static members

    /// <summary>
    /// Always returns a list, empty when the prefab is missing, has no Trader, or sells nothing.
    /// </summary>
    private static List<ItemDrop> TraderItems(string name)
    {
        List<ItemDrop> l = new List<ItemDrop>();
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        Trader t = go != null ? go.GetComponent(typeof(Trader)) as Trader : null;
        if (t == null || t.m_items == null)
            return l;
        foreach (Trader.TradeItem i in t.m_items)
            if (i != null && i.m_prefab != null)
                l.Add(i.m_prefab);
        return l;
    }

    /// <summary>A prefab by name, or with "~" the first character prefab whose name contains the text.</summary>
    private static GameObject Creature(string name)
    {
        // A plain name is an exact prefab lookup with no Character check; a "~" name scans all
        // prefabs for the first character whose name contains the text.
        if (ZNetScene.instance == null || string.IsNullOrEmpty(name))
            return null;
        if (!name.StartsWith("~"))
            return ZNetScene.instance.GetPrefab(name);
        string text = name.Substring(1);
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
            if (go != null && go.name.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0 && go.GetComponent(typeof(Character)) != null)
                return go;
        return null;
    }

    /// <summary>Resolves an entry's location into its track, once; a failure is
    /// logged and not tried again.</summary>
    public Track Resolve(Entry e)
    {
        // Entries with a track, an earlier failure, or no location return at once, so a location
        // is loaded at most once per entry.
        if (e.Track != null || e.Failed || e.Location == null)
            return e.Track;

        // Loading the location can throw through reflection; the exception is logged and treated
        // like "no music".
        try
        {
            e.Track = LocationTrack(e.Location);
        }
        catch (System.Exception ex)
        {
            e.Track = null;
            _log("poi " + e.Clip + ": " + ex.GetType().Name + ": " + ex.Message);
        }

        // A failure is remembered on the entry; a track whose clip differs from the row's clip is
        // kept, and the difference is only logged.
        if (e.Track == null)
        {
            e.Failed = true;
            _log("poi " + e.Clip + ": no music found at location '" + e.Location + "'");
        }
        else if (!string.Equals(e.Track.Clips[0].name, e.Clip, System.StringComparison.OrdinalIgnoreCase))
            _log("poi " + e.Clip + ": location '" + e.Location + "' plays '" + e.Track.Clips[0].name + "'");

        return e.Track;
    }

    /// <summary>Whether the zone system's location list names this prefab.</summary>
    private bool HasLocation(string prefabName)
    {
        // Compares prefab names exactly, with case; the first match is enough.
        foreach (ZoneSystem.ZoneLocation loc in _zs.m_locations)
            if (loc != null && loc.m_prefabName == prefabName)
                return true;
        return false;
    }

    /// <summary>A label from a name: leading "@" dropped, "_" as spaces, the first
    /// letter upper case.</summary>
    private static string Prettify(string name)
    {
        // Null or empty input gives an empty string rather than null.
        if (string.IsNullOrEmpty(name))
            return "";
        // All leading "@" are removed, for example "@GoblinCamp2" becomes "GoblinCamp2" and
        // "deepnorth_morkhalla" becomes "Deepnorth morkhalla".
        string s = name.TrimStart('@').Replace('_', ' ');
        return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
    }

    /// <summary>
    /// A missing creature gives null, so callers can chain lookups without checks.
    /// </summary>
    private static Sprite TrophyIcon(GameObject creature)
    {
        if (creature == null)
            return null;
        // The creature's own trophy drop first.
        CharacterDrop cd = creature.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
        // Drops are tried in order; the first one whose prefab name starts with "Trophy" and has
        // an icon wins.
        if (cd != null && cd.m_drops != null)
            foreach (CharacterDrop.Drop d in cd.m_drops)
                if (d != null && d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy", System.StringComparison.OrdinalIgnoreCase))
                {
                    Sprite icon = ItemIcon(d.m_prefab);
                    if (icon != null)
                        return icon;
                }

        // Then the item named "Trophy" + the creature's prefab name.
        return ItemIcon(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Trophy" + creature.name) : null);
    }

    /// <summary>"name:a,b;name:c" into a map of names to values.</summary>
    private static Dictionary<string, List<string>> ParseMap(string raw)
    {
        // Keys ignore case, so "plains" and "Plains" fill one list.
        Dictionary<string, List<string>> map = new Dictionary<string, List<string>>(
            System.StringComparer.OrdinalIgnoreCase);
        // A null string parses as empty and gives an empty map.
        foreach (string entry in (raw ?? "").Split(';'))
        {
            // Only the first ":" splits key from values; an entry with no ":" or an empty key is
            // skipped.
            int i = entry.IndexOf(':');
            if (i <= 0)
                continue;
            string key = entry.Substring(0, i).Trim();
            List<string> values;
            // A repeated key appends to the same list instead of replacing it.
            if (!map.TryGetValue(key, out values))
                map[key] = values = new List<string>();
            // Blank values are dropped, for example "Swamp:,CombatEventL3," yields only
            // "CombatEventL3".
            foreach (string s in entry.Substring(i + 1).Split(','))
                if (s.Trim().Length > 0)
                    values.Add(s.Trim());
        }

        return map;
    }

    /// <summary>Biome name, case-insensitive.</summary>
    private static bool TryBiome(string s, out Heightmap.Biome b)
    {
        try
        {
            // Parsing ignores case, so "blackforest" maps to BlackForest; any parse error is
            // caught and reported as false with None.
            b = (Heightmap.Biome)System.Enum.Parse(typeof(Heightmap.Biome), s, true);
            return true;
        }
        catch (System.Exception)
        {
            b = Heightmap.Biome.None;
            return false;
        }
    }

    /// <summary>Chest item → global key, from every trader's use items.</summary>
    private static Dictionary<string, string> HildirChestKeys()
    {
        // Keys ignore case; when two traders offer the same chest item, the later prefab's key
        // overwrites the earlier one.
        Dictionary<string, string> m = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            if (go == null)
                continue;
            Trader t = go.GetComponent(typeof(Trader)) as Trader;
            if (t == null || t.m_useItems == null)
                continue;
            // Only use items that set a global key are recorded, keyed by the item prefab's name,
            // for example a chest item to the key its quest sets.
            foreach (Trader.TraderUseItem ui in t.m_useItems)
                if (ui != null && ui.m_prefab != null && !string.IsNullOrEmpty(ui.m_setsGlobalKey))
                    m[ui.m_prefab.name] = ui.m_setsGlobalKey;
        }

        return m;
    }

    /// <summary>A music entry by name, for the console.</summary>
    public static Track Find(string musicName) => MusicTrack(musicName, "music");

    /// <summary>
    /// Returns a new Track each call, so two calls with one name give two separate instances; maps
    /// keyed by Track compare instances, not names.
    /// </summary>
    private static Track MusicTrack(string musicName, string label)
    {
        if (string.IsNullOrEmpty(musicName) || MusicMan.instance == null)
            return null;
        foreach (MusicMan.NamedMusic nm in MusicMan.instance.m_music)
        {
            // Names are compared exactly, with case, and an entry whose first clip is null is
            // passed over for a later entry of the same name.
            if (nm != null && nm.m_name == musicName && nm.m_clips != null && nm.m_clips.Length > 0 && nm.m_clips[0] != null)
                return new Track { Label = label + " music=" + musicName, Name = musicName,
                    Clips = nm.m_clips, Volume = nm.m_volume };
        }

        return null;
    }

    /// <summary>
    /// Only the first location with this prefab name is used; if that one yields nothing, later
    /// ones are not tried.
    /// </summary>
    private Track LocationTrack(string prefabName)
    {
        foreach (ZoneSystem.ZoneLocation loc in _zs.m_locations)
        {
            if (loc == null || loc.m_prefabName != prefabName)
                continue;
            // The field is read by name through reflection, and its value must expose a
            // parameterless Load method and an Asset property.
            object pref = typeof(ZoneSystem.ZoneLocation).GetField("m_prefab").GetValue(loc);
            if (pref == null)
                return null;
            System.Type t = pref.GetType();
            MethodInfo load = t.GetMethod("Load", System.Type.EmptyTypes);
            PropertyInfo asset = t.GetProperty("Asset");
            if (load == null || asset == null)
                return null;
            // Load is called before Asset is read, and the asset must then be a GameObject,
            // otherwise go is null.
            load.Invoke(pref, null);
            GameObject go = asset.GetValue(pref, null) as GameObject;
            MusicLocation ml = go != null
                ? go.GetComponentInChildren(typeof(MusicLocation), true) as MusicLocation
                : null;
            // The AudioSource is taken from the same object that holds the MusicLocation; its clip
            // becomes a one-clip track at volume 1 named "@" plus the prefab.
            AudioSource src = ml != null ? ml.GetComponent(typeof(AudioSource)) as AudioSource : null;
            // The location's music emitter first, else the music its MusicVolume names.
            if (src != null && src.clip != null)
                return new Track
                {
                    Label = "location " + prefabName, Name = "@" + prefabName,
                    Clips = new[] { src.clip }, Volume = 1f
                };
            MusicVolume mv = go != null
                ? go.GetComponentInChildren(typeof(MusicVolume), true) as MusicVolume
                : null;
            // Without an emitter clip, the music named by the first MusicVolume found is looked up
            // in MusicMan; without either, there is no track.
            return mv != null ? MusicTrack(mv.m_musicName, "location " + prefabName) : null;
        }

        return null;
    }

    private static RandomEvent FindEvent(string name)
    {
        // Returns the first event whose name matches exactly, with case, or null.
        foreach (RandomEvent e in RandEventSystem.instance.m_events)
            if (e != null && e.m_name == name)
                return e;
        return null;
    }
    #endregion Static members
}
