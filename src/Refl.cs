/*
 * Gives the mod read and write access to private fields and methods of the game's Player,
 * MusicMan, EnvMan, Bed, ZNetScene and Minimap types. Each handle is looked up once, in a static
 * field initializer. The public helpers check both their argument and the handle before using it.
 * When either is missing they return null, false, 0 or "" instead of throwing, so callers only
 * need to handle an empty answer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TALTATO.TotemOfSongs
{
    // Private members of the game's types, reached through HarmonyLib's AccessTools and plain reflection.
    // Anything that cannot be found is left null and the helpers answer with nothing.
    internal static class Refl
    {
        /// <summary>
        /// Covers instance and static members, public or not, so a lookup finds the member whatever
        /// its access.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Wrapped in Try, so a missing or retyped field leaves this null instead of throwing
        /// during the class's static initialization, which would stop every helper here from
        /// working.
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicMan, AudioSource> s_musicSource =
            Try(() => AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource"));

        private static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> s_currentMusic =
            Try(() => AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_currentMusic"));

        /// <summary>
        /// The parameter list picks out the GetEnv overload that takes a single string.
        /// </summary>
        private static readonly MethodInfo s_getEnv =
            typeof(EnvMan).GetMethod("GetEnv", All, null, new Type[] { typeof(string) }, null);

        /// <summary>
        /// Read as a HashSet&lt;string&gt; in BiomeKnown; if it holds anything else, the cast gives
        /// null and BiomeKnown answers false.
        /// </summary>
        private static readonly FieldInfo s_knownBiome = typeof(Player).GetField("m_knownBiome", All);

        /// <summary>
        /// English names for the biome tokens, so BiomeKnown can still match a known entry written
        /// in English when Localize returns another language's text.
        /// </summary>
        private static readonly Dictionary<string, string> s_englishBiome = new Dictionary<string, string>
        {
            { "$biome_meadows", "Meadows" },
            { "$biome_blackforest", "Black Forest" },
            { "$biome_swamp", "Swamp" },
            { "$biome_mountain", "Mountain" },
            { "$biome_plains", "Plains" },
            { "$biome_mistlands", "Mistlands" },
            { "$biome_ashlands", "Ashlands" },
            { "$biome_deepnorth", "Deep North" },
            { "$biome_ocean", "Ocean" },
        };

        /// <summary>
        /// Type.EmptyTypes selects the GetOwner overload that takes no parameters.
        /// </summary>
        private static readonly MethodInfo s_bedOwner = typeof(Bed).GetMethod("GetOwner", All, null,
            Type.EmptyTypes, null);

        private static readonly FieldInfo s_namedPrefabs = typeof(ZNetScene).GetField("m_namedPrefabs", All);
        private static readonly FieldInfo s_pins = typeof(Minimap).GetField("m_pins", All);

        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            Try(() => AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost"));

        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> s_placeStatus =
            Try(() => AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus"));

        // Used to show the placement ghost as invalid when placing is blocked.
        private static readonly Action<Player, bool> s_ghostValid =
            Try(() => AccessTools.MethodDelegate<Action<Player, bool>>(
                typeof(Player).GetMethod("SetPlacementGhostValid", All, null, new Type[] { typeof(bool) }, null)));

        /// <summary>Whether the player knows a biome, matched by its token, its localized name or its English one.</summary>
        public static bool BiomeKnown(Player p, string token)
        {
            HashSet<string> known = p != null && s_knownBiome != null
                ? s_knownBiome.GetValue(p) as HashSet<string> : null;
            if (known == null || string.IsNullOrEmpty(token))
            {
                return false;
            }
            // With no Localization instance, own stays null and Has skips it.
            string own = Localization.instance != null ? Localization.instance.Localize(token) : null;
            // english stays null for tokens not in the table, and Has ignores a null or empty
            // part.
            s_englishBiome.TryGetValue(token, out string english);
            foreach (string name in known)
            {
                // For example, the token "$biome_blackforest" matches a known entry "Black Forest"
                // through its English name, whatever the case.
                if (Has(name, token) || Has(name, own) || Has(name, english))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Has(string s, string part)
        {
            // This is a substring test, not equality, so any entry that contains the part counts
            // as a match.
            return s != null && !string.IsNullOrEmpty(part) && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static AudioSource MusicSource(MusicMan mm)
        {
            return mm != null && s_musicSource != null ? s_musicSource(mm) : null;
        }

        public static string CurrentMusicName(MusicMan mm)
        {
            if (mm == null || s_currentMusic == null)
            {
                return "";
            }
            MusicMan.NamedMusic m = s_currentMusic(mm);
            // Gives "" rather than null, so callers can compare the name without a null check.
            return m != null ? m.m_name ?? "" : "";
        }

        public static float MasterMusicVolume()
        {
            return MusicMan.m_masterMusicVolume;
        }

        public static EnvSetup GetEnv(string name)
        {
            if (EnvMan.instance == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // The result is cast with as, so anything that is not an EnvSetup comes back as null.
            return s_getEnv != null ? s_getEnv.Invoke(EnvMan.instance, new object[] { name }) as EnvSetup : null;
        }

        public static EnvSetup CurrentEnv()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        }

        public static RandomEvent ActiveEvent()
        {
            return RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
        }

        /// <summary>The bed's owner, or 0 if there isn't one.</summary>
        public static long BedOwner(Bed b)
        {
            if (b == null || s_bedOwner == null)
            {
                return 0L;
            }
            object o = s_bedOwner.Invoke(b, null);
            // Invoke returns the long boxed; the pattern unboxes it, and null or any other type
            // gives 0.
            return o is long l ? l : 0L;
        }

        /// <summary>
        /// The scene's table of named prefabs.
        /// </summary>
        public static Dictionary<int, GameObject> NamedPrefabs(ZNetScene zs)
        {
            // The field holds a reference type, so this is the scene's own dictionary, and changes
            // made through it reach the scene.
            return zs != null && s_namedPrefabs != null
                ? s_namedPrefabs.GetValue(zs) as Dictionary<int, GameObject> : null;
        }

        public static List<Minimap.PinData> Pins(Minimap mm)
        {
            return mm != null && s_pins != null ? s_pins.GetValue(mm) as List<Minimap.PinData> : null;
        }

        private static T Try<T>(Func<T> make) where T : class
        {
            // Every exception from the lookup is swallowed, so a failed lookup leaves the handle
            // null.
            try { return make(); } catch (Exception) { return null; }
        }

        /// <summary>The player's placement ghost, and whether its placement is currently valid.</summary>
        public static GameObject PlacementGhost(Player p, out bool valid)
        {
            // valid is false whenever the status field was not found, even if a ghost is returned.
            valid = p != null && s_placeStatus != null && s_placeStatus(p) == Player.PlacementStatus.Valid;
            return p != null && s_ghost != null ? s_ghost(p) : null;
        }

        /// <summary>Marks the current placement as invalid, so nothing can be placed.</summary>
        public static void BlockPlacement(Player p)
        {
            if (p == null || s_placeStatus == null)
            {
                return;
            }
            // The FieldRef returns the field by reference, so this assignment writes the status on
            // the player itself.
            s_placeStatus(p) = Player.PlacementStatus.Invalid;
            // When the method was not found, the status is still set, but the ghost's look is left
            // as it was.
            if (s_ghostValid != null)
            {
                s_ghostValid(p, false);
            }
        }
    }
}
