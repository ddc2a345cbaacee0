using TALTATO.TotemOfSongs;
using UnityEngine;
using Xunit;

namespace TotemOfSongs.Tests
{
    /// <summary>Job 6 (home music with and without a totem) and job 13 (the other mod's home zone).</summary>
    public class HomeTests : WorldTest
    {
        // The soundtrack window would block the Use key; it is turned off before the host starts.
        private void StartWithoutSoundtrackWindow()
        {
            WithoutSoundtrackWindow();
            Run("biome Meadows", "day");
        }

        // A home totem at (0, 3): the player's own bed near, resting in a shelter.
        private Totem BuildHomeTotem()
        {
            Run("bed 2 2", "shelter on", "build 0 3", "wait 1");
            Totem totem = Assert.Single(Totem.All);
            Assert.True(totem.IsHome);
            return totem;
        }

        // The clip the plug-in's channels let be heard now, or null.
        private string PluginClipHeard()
        {
            foreach (AudioSource s in Host.Plugin.GetComponents<AudioSource>())
            {
                if (s.isPlaying && s.volume > 0f && s.clip != null)
                {
                    return s.clip.name;
                }
            }
            return null;
        }

        [Fact]
        public void Job6_BuiltTotemWithPickedDayTrack_PlaysItNearby()
        {
            StartWithoutSoundtrackWindow();
            Run("set Biomes Meadows Vanilla");
            Totem totem = BuildHomeTotem();
            Assert.Equal(HomePlays.Always, totem.Plays);

            totem.SetDay("home");
            Run("wait 8");

            Assert.Equal("HomeBase", PluginClipHeard());
            // The game's music, let play by Vanilla elsewhere, is muted as in a Silent biome.
            Assert.True(Refl.MusicSource(MusicMan.instance).mute);
        }

        [Theory]
        [InlineData(HomePlays.Always, false, true)]
        [InlineData(HomePlays.Always, true, true)]
        [InlineData(HomePlays.DayOnly, false, true)]
        [InlineData(HomePlays.DayOnly, true, false)]
        [InlineData(HomePlays.NightOnly, false, false)]
        [InlineData(HomePlays.NightOnly, true, true)]
        [InlineData(HomePlays.DayNight, false, true)]
        [InlineData(HomePlays.DayNight, true, true)]
        public void HomePlaysNow_FollowsPlaysByDayAndNight(HomePlays plays, bool night, bool expected)
        {
            Assert.Equal(expected, Plugin.HomePlaysNow(plays, night, false));
            // The menu's preview plays whatever the clock says.
            Assert.True(Plugin.HomePlaysNow(plays, night, true));
        }

        [Fact]
        public void DayNightTotem_SwitchesToItsNightTrack_AndDayOnlyStopsAtNight()
        {
            StartWithoutSoundtrackWindow();
            Totem totem = BuildHomeTotem();
            totem.SetDay("home");
            totem.SetPlays(HomePlays.DayNight);
            Run("night", "wait 8");
            // The night side is left on Automatic: the biome's theme.
            Assert.Equal("Meadows(day)", PluginClipHeard());

            totem.SetPlays(HomePlays.DayOnly);
            Run("wait 8");
            Assert.Null(PluginClipHeard());
        }

        // Without a totem, resting in a shelter: the biome's mode picks the biome's theme, the game's
        // home theme or nothing. Outside the shelter only CreepyMix at night in the Mistlands plays.
        [Theory]
        [InlineData("Meadows", "Silent", "day", "off", "on", "Meadows(day)")]
        [InlineData("Mistlands", "CreepyMix", "night", "off", "on", "Mistlands")]
        [InlineData("Meadows", "Vanilla", "night", "off", "on", "HomeBase")]
        [InlineData("Meadows", "SilentDay", "day", "off", "on", null)]
        [InlineData("Meadows", "Dramatic", "day", "on", "on", null)]
        [InlineData("Mistlands", "SilentNight", "night", "off", "on", "HomeBase")]
        [InlineData("Mistlands", "Dramatic", "day", "on", "on", null)]
        [InlineData("Mistlands", "CreepyMix", "night", "off", "off", "Boss 6 Queen Ambience")]
        [InlineData("Mistlands", "CreepyMix", "day", "off", "off", null)]
        [InlineData("Meadows", "Silent", "day", "off", "off", null)]
        public void BareHome_FollowsTheBiomesMode(string biome, string mode, string time, string storm, string shelter,
            string expected)
        {
            StartWithoutSoundtrackWindow();
            Run("biome " + biome, "set Biomes " + biome + " " + mode, time, "storm " + storm, "shelter " + shelter, "wait 8");

            Assert.Equal(expected, PluginClipHeard());
        }

        [Fact]
        public void BareHome_OffOnHomeWithoutTotem()
        {
            StartWithoutSoundtrackWindow();
            Run("set BiomeMusic HomeWithoutTotem false", "shelter on", "wait 8");

            Assert.Null(PluginClipHeard());
        }

        // Even a totem's music yields to the dungeon, death, combat music and allowed game music.
        [Theory]
        [InlineData("dungeon on")]
        [InlineData("dead on")]
        [InlineData("enemies Troll 1")]
        [InlineData("music boss_eikthyr")]
        public void HomeMusic_NeverPlaysUndergroundDeadInCombatOrOverAllowedMusic(string command)
        {
            StartWithoutSoundtrackWindow();
            BuildHomeTotem();
            Run("wait 4");
            Assert.Equal("Meadows(day)", PluginClipHeard());

            // Within the 5 s a totem is kept, so only the rule itself stops it.
            Run(command, "wait 4");

            Assert.NotEqual("Meadows(day)", PluginClipHeard());
        }

        // Automatic in a hostile biome borrows the theme of another biome that is beaten and not
        // hostile itself; none such leaves the home quiet.
        [Theory]
        [InlineData("Meadows", "defeated_gdking", "Black Forest(day)")]
        [InlineData("Meadows", "", null)]
        [InlineData("Meadows,BlackForest", "defeated_gdking", null)]
        public void AutomaticTotem_InHostileBiome_BorrowsABeatenBiomesTheme(string hostile, string key, string expected)
        {
            StartWithoutSoundtrackWindow();
            Run("set BiomeMusic HostileBiomes " + hostile);
            if (key.Length > 0)
            {
                Run("key " + key);
            }
            BuildHomeTotem();
            Run("wait 8");

            Assert.Equal(expected, PluginClipHeard());
        }

        [Fact]
        public void TotemTurnedOff_KeepsItsHomeQuiet()
        {
            StartWithoutSoundtrackWindow();
            BuildHomeTotem();
            Run("wait 4");
            Assert.Equal("Meadows(day)", PluginClipHeard());

            Run("aim body", "use", "wait 8");

            Assert.False(Totem.All[0].On);
            Assert.Null(PluginClipHeard());
        }

        [Fact]
        public void LeavingATotem_KeepsItsMusicFiveSeconds_ThenFades()
        {
            StartWithoutSoundtrackWindow();
            BuildHomeTotem().SetDay("home");
            Run("wait 8", "shelter off", "goto 40 40", "wait 4");
            Assert.Equal("HomeBase", PluginClipHeard());

            Run("wait 5");
            Assert.Null(PluginClipHeard());
        }

        // A standard totem plays within its volume; the home plays over it only within its own.
        [Theory]
        [InlineData(24f, "Meadows(day)")]
        [InlineData(10f, "HomeBase")]
        public void StandardTotem_WinsOverTheHomeOutsideTheHomesVolume(float z, string expected)
        {
            StartWithoutSoundtrackWindow();
            BuildHomeTotem().SetDay("home");
            Run("shelter off", "goto 0 35", "build 0 38", "wait 1");
            Assert.Equal(2, Totem.All.Count);

            Run("goto 0 " + z, "wait 12");

            Assert.Equal(expected, PluginClipHeard());
        }

        [Fact]
        public void Job13_EnteringTheHomeZone_StartsHomeMusic_LeavingStopsIt()
        {
            StartWithoutSoundtrackWindow();
            Run("pin Home", "wait 4");
            Assert.Null(PluginClipHeard());

            Run("zone home", "wait 4");
            Assert.Equal("Meadows(day)", PluginClipHeard());

            Run("zone off", "wait 6");
            Assert.Null(PluginClipHeard());
        }

        // A home totem whose volume misses the player plays in the whole zone it stands in; one
        // outside the zone leaves it to the bare home music.
        [Theory]
        [InlineData("home", "60", "HomeBase")]
        [InlineData("homeext", "60", "HomeBase")]
        [InlineData("home", "2", "Meadows(day)")]
        public void HomeTotem_PlaysInTheWholeZoneItStandsIn(string kind, string radius, string expected)
        {
            StartWithoutSoundtrackWindow();
            Run("pin Home");
            BuildHomeTotem().SetDay("home");
            Run("shelter off", "goto 40 0", "wait 10");
            Assert.Null(PluginClipHeard());

            Run("zone " + kind + " " + radius, "wait 6");

            Assert.Equal(expected, PluginClipHeard());
        }
    }
}
