/*
 * Checks which clip the plug-in's combat channel plays during raids. A raid can get its own remix,
 * Hildir's or the Mistlands' track, or a pick from the pools of beaten bosses. Each raid test
 * starts in a biome, runs its script lines and reads Combat after a wait.
 */
using Xunit;

namespace TotemOfSongs.Tests
{
    public class RaidTests : MusicTest
    {
        [Fact]
        public void Raid_PlaysItsRemixWithoutEnemies_UntilItEnds()
        {
            // A raid alone starts the remix, with no enemies needed, and 11 s after "raid end" the
            // channel is still.
            Run("biome Swamp", "raid JotunInvasion", "wait 10");
            Assert.Equal("JotunInvasion", Combat);
            Run("raid end", "wait 11");
            Assert.Null(Combat);
        }

        [Theory]
        [InlineData("ForestIsMovingLv1", "set CombatOST RaidOwnMusic CombatEventL1", "raid army_eikthyr")]
        // Hildir's raids: by the chest's number in the name, or by the chest's key among the required ones.
        [InlineData("Black Forest - Smouldering Tomb", "raid hildir_raid1")]
        [InlineData("Black Forest - Smouldering Tomb", "raid army_keyed")]
        [InlineData("Boss 6 Queen Ambience", "raid army_seekers")]
        // Else a pick from the earned pools, without the current biome's (the Mountain's frost caves).
        [InlineData("ForestIsMovingLv3", "set CombatOST RaidForceHildir false", "key defeated_bonemass", "raid hildir_raid1")]
        [InlineData("ForestIsMovingLv3", "set CombatOST RaidForceMistlands false", "key defeated_bonemass", "raid army_seekers")]
        [InlineData("ForestIsMovingLv3", "key defeated_bonemass", "raid army_eikthyr")]
        public void Raid_PlaysOwnHildirMistlandsOrPickedTrack(string clip, params string[] lines)
        {
            Run("biome Mountain", "wait 0.1");
            // army_keyed has no Hildir number in its name, so only its required key hildir1 ties
            // it to Hildir's chest.
            RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "army_keyed", m_requiredGlobalKeys = { "hildir1" } });
            Run(lines);
            Run("wait 2");
            Assert.Equal(clip, Combat);
        }

        [Fact]
        public void RemixOff_LetsTheGamesRaidMusicPlay_AndStartsNoCombatMusic()
        {
            // With RaidOST off, neither the raid nor five enemies start combat music, and the
            // game's own raid music stays unmuted. Turning RaidOST on starts the remix within a
            // second.
            Run("biome Swamp", "set CombatOST RaidOST false", "raid army_seekers", "enemies Greydwarf 5", "wait 3");
            Assert.Null(Combat);
            Assert.False(Game.mute);
            Run("set CombatOST RaidOST true", "wait 1");
            Assert.Equal("Boss 6 Queen Ambience", Combat);
        }
    }
}
