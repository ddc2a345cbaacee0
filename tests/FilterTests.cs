/*
 * Tests how the plug-in filters the game's music by biome mode, time, weather, place and keyword,
 * how the mute fades, and how it builds its catalog of the world's music. MusicTest shuts the
 * soundtrack window in its constructor and reads the plug-in's private combat channel and catalog
 * by reflection. Its Muted helper runs the given lines, then waits out any fade before reading the
 * game's music source. Each test drives the world through Run and checks the mute flag, the volume
 * or the clip on the combat channel.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using TALTATO.TotemOfSongs;
using UnityEngine;
using Xunit;

namespace TotemOfSongs.Tests
{
    /// <summary>A world whose soundtrack window stays shut, with the game's music and the plug-in's combat voice at hand.</summary>
    public abstract class MusicTest : WorldTest
    {
        /// <summary>
        /// Fields are found by name, so if _ost or _catalog is renamed, GetField returns null and
        /// reading Ost or Catalog throws a NullReferenceException.
        /// </summary>
        private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;

        protected MusicTest()
        {
            // This runs in the constructor, so the window is already off when a test body starts.
            WithoutSoundtrackWindow();
        }

        protected static AudioSource Game => Refl.MusicSource(MusicMan.instance);

        internal Channel Ost => (Channel)typeof(Plugin).GetField("_ost", Own).GetValue(Host.Plugin);

        internal OstCatalog Catalog => (OstCatalog)typeof(Plugin).GetField("_catalog", Own).GetValue(Host.Plugin);

        /// <summary>The clip the plug-in's combat voice plays, or null while it is still.</summary>
        protected string Combat => Ost.Playing ? Ost.Src.clip.name : null;

        /// <summary>Runs the lines, then long enough for any fade of the game's music to end.</summary>
        protected bool Muted(params string[] lines)
        {
            Run(lines);
            // A 2.5 s wait outlasts the two-second fade that GameMusic_FadesOverTwoSeconds
            // measures, so the mute flag read next is the settled one.
            Run("wait 2.5");
            return Game.mute;
        }
    }

    public class FilterTests : MusicTest
    {
        [Fact]
        public void SilentBiome_MutesItsMusic_WhileBossMusicStaysAudible()
        {
            Assert.True(Muted("biome Meadows"));
            // With the default settings, boss music gets through even in a muted Meadows. The
            // volume check then shows the fade back up has finished at 1.
            Assert.False(Muted("music boss_eikthyr"));
            Assert.Equal(1f, Game.volume, 2);
        }

        [Fact]
        public void Catalog_BuiltFromTheWorldOnce_RebuiltForAnotherWorld_StoppingThePlugInsMusic()
        {
            Run("biome BlackForest", "wait 0.1");
            // Whatever this small world lacks, the first build told it once.
            string warning = Array.Find(Out.ToString().Split('\n'), l => l.Contains("not found"));
            Assert.Single(Regex.Matches(Out.ToString(), Regex.Escape(warning)));
            OstCatalog first = Catalog;
            Assert.True(first.Done);
            Assert.Equal(new[] { "defeated_eikthyr", "boss_eikthyr" },
                new[] { first.BossByPrefab["Eikthyr"].Key, first.BossByPrefab["Eikthyr"].Value.Name });
            Assert.Contains("boss_bonemass", first.BossEventNames);
            Assert.Equal("blackforest", first.BiomeMusic[Heightmap.Biome.BlackForest].Name);
            Assert.Contains(first.BiomeTracks[Heightmap.Biome.Plains], t => t.Name == "@GoblinCamp2");
            Assert.Contains(first.Hildir, w => w.Key == "hildir1" && w.Value.Name == "forestcrypthildir");
            Assert.Equal("boss_queen_ambience", first.MistNight.Name);

            // Combat music started by six Greydwarfs is still playing 0.1 s after calm, so there
            // is a combat track for the world change to stop.
            Run("enemies Greydwarf 6", "wait 2", "calm", "wait 0.1");
            Assert.NotNull(Combat);
            // Another world: a new zone system with the same places.
            ZoneSystem old = ZoneSystem.instance;
            ZoneSystem fresh = old.gameObject.AddComponent<ZoneSystem>();
            fresh.m_locations.AddRange(old.m_locations);
            UnityEngine.Object.Destroy(old);
            Run("wait 0.1");

            // One 0.1 s step after the swap, the combat track has stopped and a new catalog is
            // built. The warning is printed a second time and no more, which shows there was a
            // single rebuild.
            Assert.Null(Combat);
            Assert.NotSame(first, Catalog);
            Assert.True(Catalog.Done);
            Assert.Equal(2, Regex.Matches(Out.ToString(), Regex.Escape(warning)).Count);
        }

        /// <summary>
        /// SilentNight mutes only at night and SilentDay only by day. Dramatic mutes at night or in
        /// a storm, unless StormEnvironments is narrowed to rain and no longer covers the storm
        /// that "storm on" raises.
        /// </summary>
        [Theory]
        [InlineData(false, "set Biomes Meadows Vanilla", "night", "storm on")]
        [InlineData(true, "set Biomes Meadows Silent")]
        [InlineData(false, "set Biomes Meadows SilentNight")]
        [InlineData(true, "set Biomes Meadows SilentNight", "night")]
        [InlineData(true, "set Biomes Meadows SilentDay")]
        [InlineData(false, "set Biomes Meadows SilentDay", "night")]
        [InlineData(false, "set Biomes Meadows Dramatic")]
        [InlineData(true, "set Biomes Meadows Dramatic", "night")]
        [InlineData(true, "set Biomes Meadows Dramatic", "storm on")]
        [InlineData(false, "set Biomes Meadows Dramatic", "set Filter StormEnvironments rain", "storm on")]
        [InlineData(true, "biome Mistlands", "set Biomes Mistlands CreepyMix")]
        // Underground only Silent and CreepyMix mute; the other modes leave the dungeon's music alone.
        [InlineData(false, "set Biomes Meadows SilentNight", "night", "dungeon on")]
        public void BiomeMode_MutesByTimeWeatherAndPlace(bool muted, params string[] lines)
        {
            // Every row starts from a Meadows day, so its own night, storm, dungeon or biome is
            // the only change.
            Run("biome Meadows", "day");
            Assert.Equal(muted, Muted(lines));
        }

        /// <summary>
        /// Keywords are a comma list, matched without case and with spaces trimmed, against the
        /// track name or the clip name. For example, BOSS_ lets boss_gdking through, while
        /// boss_,location_ matches neither name of frostcaves, so it stays muted.
        /// </summary>
        [Theory]
        [InlineData(false, "boss_", "boss_eikthyr")]
        [InlineData(false, "BOSS_", "boss_gdking")]
        [InlineData(false, "boss_, haldor", "haldor")]
        // Only the clip's name, "Mountains - Frost Caves", holds the keyword.
        [InlineData(false, "frost caves", "frostcaves")]
        [InlineData(true, "boss_,location_", "frostcaves")]
        public void AllowedMusic_MatchesTrackOrClipName(bool muted, string keywords, string music)
        {
            Assert.Equal(muted, Muted("biome Meadows", "set Filter AllowedMusic " + keywords, "music " + music));
        }

        [Theory]
        // Sailing music follows the Ocean's mode (Dramatic) wherever the player is.
        [InlineData(false, "music sailing")]
        [InlineData(true, "set Biomes Meadows Vanilla", "night", "music sailing")]
        // Though "sailing" is an allowed keyword.
        [InlineData(true, "set Biomes Ocean Silent", "music sailing")]
        [InlineData(false, "set Biomes Ocean Silent", "set Filter SailingAlwaysOn sailing", "music sailing")]
        // Underground only boss music plays outside fights.
        [InlineData(true, "dungeon on")]
        [InlineData(false, "dungeon on", "music boss_bonemass")]
        [InlineData(true, "dungeon on", "music location_greydwarfcamp")]
        [InlineData(false, "set Filter DungeonMusicOnlyInFights false", "dungeon on")]
        // Hildir's quest music waits for its miniboss, though "hildir" is an allowed keyword.
        [InlineData(true, "music forestcrypthildir")]
        public void SailingDungeonAndHildirMusic_FollowTheirOwnRules(bool muted, params string[] lines)
        {
            Run("biome Meadows", "day");
            Assert.Equal(muted, Muted(lines));
        }

        [Fact]
        public void GameMusic_FadesOverTwoSeconds_AndANewQuietClipStartsMuted()
        {
            // A clip that starts while the filter mutes is muted at once, with no fade.
            Assert.False(Muted("biome Meadows", "music boss_eikthyr"));
            Run("music none", "wait 0.1");
            Assert.True(Game.mute);

            // Switching to Vanilla fades in over two seconds: the music is unmuted at once, at
            // about 0.5 after 1 s, and at full volume after 2.1 s.
            Run("set Biomes Meadows Vanilla", "wait 1");
            Assert.False(Game.mute);
            Assert.InRange(Game.volume, 0.4f, 0.6f);
            Run("wait 1.1");
            Assert.Equal(1f, Game.volume, 2);

            // Switching to Silent fades out the same way, and mute is set only when the fade ends.
            Run("set Biomes Meadows Silent", "wait 1");
            Assert.False(Game.mute);
            Assert.InRange(Game.volume, 0.4f, 0.6f);
            Run("wait 1.1");
            Assert.True(Game.mute);
        }

        [Fact]
        public void FilterOff_LetsEverythingPlay_AndRemovingThePlugInUnmutes()
        {
            Assert.True(Muted("biome Meadows"));
            Assert.False(Muted("set Filter Enabled false"));
            Assert.True(Muted("set Filter Enabled true"));
            // Destroying the plug-in gives the game's music back unmuted.
            Run("destroy plugin", "wait 0.1");
            Assert.False(Game.mute);
        }
    }
}
