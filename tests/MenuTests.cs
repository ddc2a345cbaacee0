/*
 * Drives the totem's music menu and the "Select your soundtrack" window through script lines, key
 * and pad presses, and single frames. Each test then checks the cursor row, dropdown state, the
 * totem's stored picks and the config file. OpenTotemMenu shuts the soundtrack window, runs the
 * setup in the Meadows and holds Use on the totem. CursorRow calls the menu's private static
 * Cursor method by reflection. Frame steps one 1/30 s frame, which lets tests see what changes
 * between frames. The soundtrack-window tests leave the window enabled and wait for it to open on
 * its own.
 */
using System.IO;
using System.Reflection;
using TALTATO.TotemOfSongs;
using TMPro;
using UnityEngine;
using Xunit;

namespace TotemOfSongs.Tests
{
    /// <summary>Job 9, the totem's music menu, and job 10, the "Select your soundtrack" window.</summary>
    public class MenuTests : WorldTest
    {
        // Builds what the setup says in the Meadows, then holds Use on the nearest totem.
        private Totem OpenTotemMenu(params string[] setup)
        {
            // This must come before anything else, or the soundtrack window opens as well.
            WithoutSoundtrackWindow();
            Run("biome Meadows");
            Run(setup);
            // "aim body" points at the totem, and the Use key is held for one second.
            Run("aim body", "hold 1");
            Assert.True(MusicMenu.IsOpen);
            return MusicMenu.CurrentTotem;
        }

        // The name on the row the menu's own cursor stands on.
        private static string CursorRow()
        {
            // Cursor returns an object whose public Name field is a TMP_Text. When Cursor returns
            // null, so does this method.
            object row = typeof(MusicMenu).GetMethod("Cursor", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return row == null ? null : ((TMP_Text)row.GetType().GetField("Name").GetValue(row)).text;
        }

        private static void Frame()
        {
            // One 1/30 s step; for example, a pad A press expands its dropdown only on the second
            // such step.
            EngineLoop.Frame(1f / 30f);
        }

        private bool PlayerTakesInput()
        {
            // TakeInput is non-public and patched by the plug-in, so this reports what the patch
            // lets through.
            return (bool)typeof(Player).GetMethod("TakeInput", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Host.Player, null);
        }

        [Fact]
        public void HeldUse_OpensTheMenu_APickedTrackIsKeptInTheTotem_AndAModeInTheConfig()
        {
            Totem totem = OpenTotemMenu("bed 2 2", "pin Longhouse", "shelter on", "build 0 3", "wait 1");
            Run("screen");
            string screen = Out.ToString();
            // Each part is a row label followed by the control drawn under it, as the screen dump
            // prints them, plus the cursor's starting row.
            foreach (string part in new[] { "Soundtrack\n", "Longhouse\n", "Meadows\n  [Silent v]", "Ocean\n  [Dramatic v]",
                "Combat music\n  [x]", "Raid remix\n  [x]", "Plays\n  [Always v]", "Automatic\n  [x]", "A place to rest\n  [ ]",
                "Volume: 15 m\n  [slider 15]", "Click to change.", "cursor: Meadows" })
            {
                Assert.Contains(part, screen);
            }

            Run("click A place to rest", "click Swamp", "pick 0", "wait 0.3", "press Escape");

            Assert.False(MusicMenu.IsOpen);
            // The picked track is stored on the totem's ZDO under taltato_songs_day, while a biome
            // mode picked in the same menu goes to the config file.
            Assert.Equal("meadows", totem.GetComponent<ZNetView>().GetZDO().GetString("taltato_songs_day"));
            Assert.Contains("Swamp = Vanilla\n", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void Pad_MovesAndSwitchesSides_AOpensADropdownOnTheNextFrame_BClosesTheDropdownBeforeTheMenu()
        {
            OpenTotemMenu("build 0 3", "wait 1");
            Run("pad on");
            // Turning the pad on puts the cursor on the first row.
            Assert.Equal("Meadows", CursorRow());

            // The cursor stops at the top; right leads to the track playing now; left comes back.
            Run("press JoyDPadUp");
            Assert.Equal("Meadows", CursorRow());
            Run("press JoyDPadDown");
            Assert.Equal("Black Forest", CursorRow());
            Run("press JoyDPadRight");
            Assert.Equal("Automatic", CursorRow());
            Run("press JoyDPadLeft");
            Assert.Equal("Black Forest", CursorRow());

            // The test takes the second dropdown in the menu as the one under the cursor.
            TMP_Dropdown drop = GameObject.Find("TALTATO_MusicMenu").GetComponentsInChildren<TMP_Dropdown>()[1];
            // A is pressed straight through ZInput and followed by single frames, because Run
            // would step past the frame on which the dropdown opens.
            ZInput.PressButton("JoyButtonA");
            Frame();
            Assert.False(drop.IsExpanded);
            Frame();
            Assert.True(drop.IsExpanded);

            // B closes the open dropdown first and leaves the menu open. Only a second B, after
            // 0.3 s, closes the menu.
            Run("press JoyButtonB");
            Assert.False(drop.IsExpanded);
            Assert.True(MusicMenu.IsOpen);
            Run("wait 0.3", "press JoyButtonB");
            Assert.False(MusicMenu.IsOpen);
        }

        [Fact]
        public void Pad_PicksDayAndNight_StepsTheVolume_AndTurningItUpSwitchesOffTheTotemsItNowReaches()
        {
            // Two totems 31 m apart; the menu opens on one of them and the other is kept for the
            // reach check.
            Totem totem = OpenTotemMenu("build 31 3", "build 0 3", "wait 1");
            Totem other = Totem.All.Find(t => t != totem);
            totem.SetPlays(HomePlays.DayNight);
            Run("pad on", "press JoyDPadRight", "press JoyDPadDown");
            Assert.Equal("A place to rest", CursorRow());

            Run("press JoyButtonA", "press JoyDPadUp", "press JoyDPadUp", "press JoyButtonX", "wait 3");
            Assert.Equal("meadows", totem.Day);
            Assert.Equal("home", totem.Night);
            // By day the night pick is heard at once, on the plug-in's own channel.
            Assert.Contains(Host.Plugin.GetComponents<AudioSource>(), s => s.isPlaying && s.clip != null && s.clip.name == "HomeBase");

            // On the volume, left and right step it: at once, then repeated while held, up to 30 m.
            Run("press JoyDPadDown", "press JoyDPadDown", "press JoyDPadDown", "press JoyDPadDown", "press JoyDPadRight");
            // One right press steps the volume from 15 to 16.
            Assert.Equal("Volume: 16 m", CursorRow());
            Assert.Equal(16f, totem.Volume);
            // At 16 m the other totem is still on.
            Assert.True(other.On);
            ZInput.HoldButton("JoyDPadRight", true);
            Run("wait 1.5");
            ZInput.HoldButton("JoyDPadRight", false);
            Run("press JoyDPadLeft");
            // Holding right for 1.5 s repeats the step up to the 30 m cap, and one left press then
            // gives 29.
            Assert.Equal(29f, totem.Volume);

            Run("press JoyButtonB");
            Assert.False(MusicMenu.IsOpen);
            // Once the menu has closed, the totem the larger volume now reaches is switched off,
            // and a message says so.
            Assert.False(other.On);
            Assert.Contains("The other Totem of Songs here is now off.", Out.ToString());
        }

        [Fact]
        public void LockedHome_KeepsItsTracksPlaysAndVolume_WhileTheBiomeModesStillChange()
        {
            // The home's owner is no longer near once the radius that finds the bed shrinks.
            Totem totem = OpenTotemMenu("bed 2 2", "shelter on", "build 0 3", "wait 1", "set Totem Radius 1");
            // The menu is still open on a home, but its owner is no longer near.
            Assert.True(totem.IsHome);

            Run("click A place to rest", "pad on", "press JoyDPadUp", "press JoyDPadUp", "press JoyDPadUp", "press JoyButtonA", "wait 0.1");
            Assert.Equal("Plays", CursorRow());
            Assert.DoesNotContain(GameObject.Find("TALTATO_MusicMenu").GetComponentsInChildren<TMP_Dropdown>(), d => d.IsExpanded);
            Run("press JoyDPadDown", "press JoyDPadDown", "press JoyDPadDown", "press JoyDPadDown", "press JoyDPadRight", "pad off",
                "click Swamp", "pick 0");

            // The track, plays and volume edits made through pad and click are all dropped on a
            // locked home, while the biome mode pick is still written.
            Assert.Equal("", totem.Day);
            Assert.Equal(HomePlays.Always, totem.Plays);
            Assert.Equal(15f, totem.Volume);
            Assert.Contains("Swamp = Vanilla\n", File.ReadAllText(ConfigPath));
        }

        [Theory]
        [InlineData("totem", "open inventory", false)]
        [InlineData("totem", "open menu", false)]
        [InlineData("totem", "open map", false)]
        [InlineData("totem", "goto 0 8.1", false)]
        [InlineData("totem", "goto 0 7.9", true)]
        [InlineData("totem", "dead on", false)]
        [InlineData("soundtrack", "dead on", false)]
        [InlineData("soundtrack", "open inventory", true)]
        public void Window_ClosesOnlyWhenItsConditionBreaks(string window, string command, bool staysOpen)
        {
            if (window == "totem")
            {
                OpenTotemMenu("build 0 3", "wait 1");
            }
            else
            {
                // 3.2 s is past the three seconds the soundtrack window waits before opening.
                Run("wait 3.2");
            }
            Assert.True(MusicMenu.IsOpen);

            // For the totem menu, death, the inventory, the game menu, the map and moving to 0 8.1
            // all close it, while 0 7.9 keeps it. The soundtrack window closes on death but stays
            // open over the inventory.
            Run(command, "wait 0.1");

            Assert.Equal(staysOpen, MusicMenu.IsOpen);
        }

        [Fact]
        public void WhileOpenAndOnTheFramesItClosesOn_TheGameTakesNoInput_AndTheCursorStaysFree()
        {
            Totem totem = OpenTotemMenu("build 0 3", "wait 1");
            Frame();
            Assert.False(PlayerTakesInput());
            // While the menu is open, the store GUI reports itself visible, the player takes no
            // input, and the cursor is unlocked and shown.
            Assert.True(StoreGui.IsVisible());
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            Assert.True(ZCursor.Visible);

            // Esc closes this menu only: the game's own menu, which Esc opens, stays shut.
            ZInput.PressKey(KeyCode.Escape);
            // The frame Esc is pressed on closes the menu but opens no game menu. Input stays
            // blocked on that frame and the next, and comes back on the third frame with the
            // cursor locked again.
            Frame();
            Assert.False(MusicMenu.IsOpen);
            Assert.False(Menu.IsVisible());
            Assert.False(PlayerTakesInput());
            Frame();
            Assert.False(PlayerTakesInput());
            Frame();
            Assert.True(PlayerTakesInput());
            Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);

            // The Use that closes the menu does not also switch the totem off.
            Run("hold 1", "use");
            Assert.False(MusicMenu.IsOpen);
            Assert.True(totem.On);
        }

        [Fact]
        public void SoundtrackWindow_OpensThreeSecondsIn_AndAChoiceSetsEveryBiomesModeAndTurnsTheOptionOff()
        {
            // At 2.9 s the window is still shut; at 3.1 s it is open with six choices and the
            // cursor on Remixed.
            Run("wait 2.9");
            Assert.False(MusicMenu.IsOpen);
            Run("wait 0.2", "screen");
            Assert.Contains("Select your soundtrack\nVanilla\nSilent\nSilent night\nSilent day\nDramatic\nRemixed\n"
                + "The author's settings:", Out.ToString());
            Assert.Contains("cursor: Remixed", Out.ToString());

            Run("click Dramatic");

            Assert.False(MusicMenu.IsOpen);
            string cfg = File.ReadAllText(ConfigPath);
            // Dramatic sets every biome's mode to Dramatic except AshLands, which gets Silent, as
            // Modes.Of gives. The choice also turns AskSoundtrack off.
            foreach (string line in new[] { "Meadows = Dramatic", "Mistlands = Dramatic", "Ocean = Dramatic", "AshLands = Silent", "AskSoundtrack = false" })
            {
                Assert.Contains(line + "\n", cfg);
            }
        }

        [Fact]
        public void SoundtrackWindow_EscKeepsTheModes_TurnsTheOptionOff_AndItNeverOpensAgain()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Biomes]\nMeadows = Vanilla\n");
            // Esc keeps the Vanilla already written for Meadows and fills the other biomes with
            // their defaults, such as SilentDay for Swamp. The window and the game menu are both
            // still shut 4 s later.
            Run("wait 3.2", "press Escape", "wait 4");

            Assert.False(MusicMenu.IsOpen);
            Assert.False(Menu.IsVisible());
            string cfg = File.ReadAllText(ConfigPath);
            Assert.Contains("Meadows = Vanilla\n", cfg);
            Assert.Contains("Swamp = SilentDay\n", cfg);
            Assert.Contains("AskSoundtrack = false\n", cfg);
        }

        [Theory]
        [InlineData("dead")]
        [InlineData("intro")]
        public void SoundtrackWindow_WaitStartsAgainWhenAConditionBreaks(string condition)
        {
            // Two seconds count, then two seconds of death or intro, then the condition clears.
            // The window still takes a fresh three seconds: shut at 2.9 s, open at 3.1 s.
            Run("wait 2");
            if (condition == "dead") Run("dead on");
            else Host.Player.SetIntro(true);
            Run("wait 2");
            Assert.False(MusicMenu.IsOpen);
            if (condition == "dead") Run("dead off");
            else Host.Player.SetIntro(false);

            Run("wait 2.9");
            Assert.False(MusicMenu.IsOpen);
            Run("wait 0.2");
            Assert.True(MusicMenu.IsOpen);
        }

        [Theory]
        [InlineData(Soundtrack.Vanilla, Heightmap.Biome.AshLands, BiomeMode.Vanilla)]
        [InlineData(Soundtrack.Silent, Heightmap.Biome.Mistlands, BiomeMode.Silent)]
        [InlineData(Soundtrack.SilentNight, Heightmap.Biome.Plains, BiomeMode.SilentNight)]
        [InlineData(Soundtrack.SilentDay, Heightmap.Biome.Ocean, BiomeMode.SilentDay)]
        [InlineData(Soundtrack.Dramatic, Heightmap.Biome.Meadows, BiomeMode.Dramatic)]
        [InlineData(Soundtrack.Dramatic, Heightmap.Biome.AshLands, BiomeMode.Silent)]
        [InlineData(Soundtrack.Remixed, Heightmap.Biome.Swamp, BiomeMode.SilentDay)]
        [InlineData(Soundtrack.Remixed, Heightmap.Biome.Mistlands, BiomeMode.CreepyMix)]
        [InlineData(Soundtrack.Remixed, Heightmap.Biome.Ocean, BiomeMode.Dramatic)]
        [InlineData(Soundtrack.Remixed, Heightmap.Biome.BlackForest, BiomeMode.Silent)]
        public void ModesOf_GivesEachBiomeTheSoundtracksMode(Soundtrack soundtrack, Heightmap.Biome biome, BiomeMode expected)
        {
            // A soundtrack gives one mode per biome: Dramatic leaves AshLands Silent, and Remixed
            // differs by biome.
            Assert.Equal(expected, Modes.Of(soundtrack, biome));
        }
    }
}
