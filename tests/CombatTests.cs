using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TALTATO.TotemOfSongs;
using Xunit;

namespace TotemOfSongs.Tests
{
    public class CombatTests : MusicTest
    {
        [Fact]
        public void EnoughHostiles_FadeATrackIn_AndCalmFadesItOut()
        {
            Run("biome BlackForest", "enemies Greydwarf 6", "wait 0.5");
            Assert.InRange(Ost.Src.volume, 0.1f, 0.6f);
            Run("wait 1.5");
            Assert.Contains(Combat, new[] { "ForestCrypt", "ForestIsMovingLv2" });
            Assert.Equal(1f, Ost.Src.volume, 2);
            Assert.True(Game.mute);

            Run("calm", "wait 5");
            Assert.Equal(1f, Ost.Src.volume, 2);
            Run("wait 6");
            Assert.Null(Combat);
        }

        [Theory]
        // MinEnemiesPerBiome: the Black Forest needs 6, the Swamp 5; elsewhere MinEnemies (3).
        [InlineData(null, "BlackForest", "enemies Greydwarf 5")]
        [InlineData("ForestIsMovingLv3", "Swamp", "enemies Greydwarf 5")]
        [InlineData("ForestIsMovingLv1", "Meadows", "set CombatOST NoOstBiomes", "enemies Greydwarf 3")]
        [InlineData(null, "Meadows", "enemies Greydwarf 6")]
        // A huge creature starts it alone, even in a NoOstBiomes biome, until its boss is beaten.
        [InlineData("ForestIsMovingLv1", "Meadows", "enemies Troll 1")]
        [InlineData(null, "Swamp", "key defeated_bonemass", "enemies Troll 1")]
        [InlineData("ForestIsMovingLv3", "Swamp", "key defeated_bonemass", "enemies Troll 1", "enemies Greydwarf 4")]
        [InlineData(null, "Swamp", "enemies Leech 5")]
        [InlineData(null, "Swamp", "music boss_eikthyr", "wait 1", "enemies Greydwarf 5")]
        [InlineData("ForestIsMovingLv3", "Swamp", "set CombatOST SkipDuringBossOrRaid false", "music boss_eikthyr", "wait 1",
            "enemies Greydwarf 5")]
        // Underground: DungeonMinEnemies (3) or a strong creature, and the dungeon's own track.
        [InlineData("ForestCrypt", "Meadows", "dungeon on", "enemies Greydwarf 3")]
        [InlineData(null, "Meadows", "dungeon on", "enemies Greydwarf 2")]
        [InlineData("ForestCrypt", "Meadows", "set CombatOST DungeonStrongEnemies Greydwarf", "dungeon on", "enemies Greydwarf 1")]
        // A Hildir miniboss plays its chest's track.
        [InlineData("Black Forest - Smouldering Tomb", "Meadows", "enemies Skeleton_Hildir 1")]
        public void Fight_StartsPerBiomeAndCreatureRules(string clip, string biome, params string[] lines)
        {
            Run("biome " + biome, "wait 0.1");
            Run(lines);
            Run("wait 2");
            Assert.Equal(clip, Combat);
        }

        // Each call of StartOst is one weighted pick across the pools; the names of what it played.
        private Dictionary<string, int> Picks(int n)
        {
            MethodInfo start = typeof(Plugin).GetMethod("StartOst", BindingFlags.NonPublic | BindingFlags.Instance);
            var picks = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
            {
                Ost.Track = null;
                start.Invoke(Host.Plugin, new object[] { Host.Player, 0, null, null, false });
                if (Ost.Track != null)
                {
                    picks[Ost.Track.Name] = picks.TryGetValue(Ost.Track.Name, out int c) ? c + 1 : 1;
                }
            }
            return picks;
        }

        [Theory]
        // The current biome's own tracks while its boss lives.
        [InlineData("forestcrypt,CombatEventL2", "biome BlackForest")]
        // Beaten: Eikthyr's music as a generic boss, the Meadows' tracks in the unlocked pool.
        [InlineData("boss_eikthyr,CombatEventL1,forestcrypt,CombatEventL2", "biome BlackForest", "key defeated_eikthyr")]
        [InlineData("CombatEventL1,CombatEventL3", "set CombatOST PoolGenericBosses false", "biome Swamp", "key defeated_eikthyr")]
        [InlineData("forestcrypt,CombatEventL2,CombatEventL3", "biome Swamp", "key defeated_gdking")]
        [InlineData("CombatEventL3", "set CombatOST NeverGenericBiomes BlackForest", "biome Swamp", "key defeated_gdking")]
        [InlineData("forestcrypt,CombatEventL2", "set CombatOST NeverGenericBiomes BlackForest", "biome BlackForest", "key defeated_gdking")]
        [InlineData("boss_gdking,forestcrypt,CombatEventL2,CombatEventL3", "set CombatOST PoolBosses true", "biome Swamp",
            "key defeated_gdking")]
        // Hildir's chest returned.
        [InlineData("forestcrypthildir,CombatEventL3", "biome Swamp", "key hildir1")]
        // Without the unlocked pool a beaten biome's tracks stay a pick where they belong.
        [InlineData("forestcrypt,CombatEventL2", "set CombatOST PoolUnlockedBiomes false", "biome BlackForest", "key defeated_gdking")]
        public void Pools_HoldWhatThePlayerHasEarned(string tracks, params string[] lines)
        {
            Run(lines);
            Run("wait 0.1");
            Assert.Equal(tracks.Split(',').OrderBy(t => t, StringComparer.Ordinal),
                Picks(200).Keys.OrderBy(t => t, StringComparer.Ordinal));
        }

        [Fact]
        public void Pick_WeighsTheUnbeatenBiomeAgainstOneForEachOtherPool()
        {
            Run("set CombatOST UnbeatenBiomeWeight 6", "biome BlackForest", "key defeated_eikthyr", "key hildir1", "wait 0.1");
            UnityEngine.Random.InitState(5);
            Dictionary<string, int> picks = Picks(900);
            // Pools: generic bosses, Hildir, unlocked biomes (one track each, weight 1); the Black Forest's two tracks, weight 6.
            foreach (string one in new[] { "boss_eikthyr", "forestcrypthildir", "CombatEventL1" })
            {
                Assert.InRange(picks[one], 70, 130);
            }
            Assert.InRange(picks["forestcrypt"], 250, 350);
            Assert.InRange(picks["CombatEventL2"], 250, 350);
        }
    }
}
