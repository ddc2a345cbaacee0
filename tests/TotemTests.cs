/*
 * Tests the totem piece end to end through the world harness. TotemTest's constructor writes the
 * config before anything reads Host; because WorldTest starts the host lazily, the file is already
 * there when the world boots. Its helpers find a totem by position, give the bed to another owner
 * and check whether the music menu is open. The tests run command scripts that place a bed, toggle
 * shelter, build, aim and press. They then read the totems' state, the prefab and its ZDO, and the
 * messages captured in Out.
 */
using System;
using System.Text.RegularExpressions;
using TALTATO.TotemOfSongs;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TotemOfSongs.Tests
{
    /// <summary>A world whose soundtrack window stays shut, so commands reach the totems from the first frame.</summary>
    public abstract class TotemTest : WorldTest
    {
        protected TotemTest()
        {
            // This must happen in the constructor: once a test reads Host the world has started,
            // and the config file has already been read.
            WithoutSoundtrackWindow();
        }

        internal static Totem TotemAt(float x, float z)
        {
            // Unity's Vector3 == tolerates tiny float error, and t != null uses Unity's overload,
            // so destroyed totems still in the list are skipped; the method returns null when no
            // totem stands there.
            return Totem.All.Find(t => t != null && t.transform.position == new Vector3(x, 0f, z));
        }

        // The bed near the totems becomes someone else's.
        protected static void BedOfAnother()
        {
            // Only the owner changes and the bed stays in place, so the cases differ in ownership
            // alone.
            Object.FindObjectOfType<Bed>().SetOwner(7L);
        }

        /// <summary>
        /// GameObject.Find sees only active objects, so a hidden menu counts as closed.
        /// </summary>
        protected static bool MenuOpen => GameObject.Find("TALTATO_MusicMenu") != null;
    }

    public class TotemTests : TotemTest
    {
        // Job 7: registered with its cost, built as a marked ward, and loaded back from the save as a totem.
        [Fact]
        public void Piece_IsRegistered_BuiltAsMarkedWard_AndLoadedBackAsTotemWithItsSettings()
        {
            Run("biome Meadows", "bed 2 2", "shelter on", "build 0 3", "wait 0.5");

            GameObject prefab = ZNetScene.instance.GetPrefab(Totem.PrefabName);
            // The cost is checked in order; the ObjectDB test relies on m_resources[0] being the
            // stone.
            Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal("Totem of Songs", piece.m_name);
            Assert.Equal(new[] { "Stone 10", "SurtlingCore 1", "GreydwarfEye 1" },
                Array.ConvertAll(piece.m_resources, r => r.m_resItem.gameObject.name + " " + r.m_amount));
            Assert.Null(prefab.GetComponent<PrivateArea>());

            Totem built = Assert.Single(Totem.All);
            ZDO zdo = built.GetComponent<ZNetView>().GetZDO();
            // The saved object carries the ward's prefab hash plus a mark, so the save holds a
            // ward that loading has to turn back into a totem.
            Assert.Equal(Totem.WardPrefab.GetStableHashCode(), zdo.GetPrefab());
            Assert.True(Totem.IsMarked(zdo));
            Assert.True(built.IsHome && built.On);
            Assert.Equal(HomePlays.Always, built.Plays);
            Assert.Equal(Totem.NewVolume, built.Volume);
            // These are changed before saving, so the values seen after load prove they were
            // stored and not just defaulted.
            built.SetVolume(22f);
            built.SetDay("meadows");

            Run("save", "load");

            Totem loaded = Assert.Single(Totem.All);
            Assert.NotSame(built, loaded);
            Assert.True(loaded.IsHome && loaded.On);
            Assert.Equal(22f, loaded.Volume);
            Assert.Equal("meadows", loaded.Day);
            Assert.Null(loaded.GetComponent<PrivateArea>());
        }

        // A second world load brings a new ObjectDB with new item instances; the reused piece costs those.
        [Fact]
        public void Piece_AfterANewObjectDB_CostsItsItems()
        {
            _ = Host;
            ObjectDB old = ObjectDB.instance;
            var dbObject = new GameObject("ObjectDB");
            // The object stays inactive while its item list is filled, so the component starts up
            // only on activation, with the copies already in place.
            dbObject.SetActive(false);
            ObjectDB db = dbObject.AddComponent<ObjectDB>();
            foreach (GameObject item in old.m_items)
            {
                GameObject copy = Object.Instantiate(item);
                // Instantiate appends "(Clone)"; restoring the name keeps GetItemPrefab lookups by
                // name working.
                copy.name = item.name;
                db.m_items.Add(copy);
            }
            Object.DestroyImmediate(old.gameObject);
            dbObject.SetActive(true);

            Piece piece = ZNetScene.instance.GetPrefab(Totem.PrefabName).GetComponent<Piece>();
            // The test needs the same instance, not just the same name: the cost must point at the
            // new database's stone.
            Assert.Same(db.GetItemPrefab("Stone").GetComponent<ItemDrop>(), piece.m_resources[0].m_resItem);
        }

        [Theory]
        [InlineData(true, true, false, true)]    // own bed near, in a shelter, no other home: the home
        [InlineData(true, false, false, false)]  // not in a shelter
        [InlineData(false, true, false, false)]  // the bed near is another player's
        [InlineData(true, true, true, false)]    // another home 20 m away
        public void Build_MakesAHome_OnlyWithOwnBedShelterAndNoOtherHome(bool ownBed, bool shelter, bool otherHome, bool home)
        {
            Run("biome Meadows", "bed 2 2");
            // The other home stands at z = -17, 20 m from the one built at z = 3.
            if (otherHome) Run("shelter on", "build 0 -17");
            if (!ownBed) BedOfAnother();

            // Shelter is set after the other home is built, so that home is always sheltered and
            // only the tested totem follows the case.
            Run(shelter ? "shelter on" : "shelter off", "build 0 3", "wait 0.5");

            Assert.Equal(home, TotemAt(0f, 3f).IsHome);
        }

        [Theory]
        [InlineData(true, 10, false)]   // inside a home's volume
        [InlineData(true, 20, true)]    // beyond it
        [InlineData(false, 10, true)]   // inside a standard totem's volume
        public void Build_IsBlockedOnlyInsideAHomesVolume(bool home, int distance, bool placed)
        {
            // The first totem, a home or standard depending on shelter, stands at x = 0. Shelter
            // is then switched off so the second cannot be a home itself; 10 m lies inside a
            // home's volume and 20 m beyond it.
            Run("biome Meadows", "bed 2 2", home ? "shelter on" : "shelter off", "build 0 3", "shelter off",
                "build " + distance + " 3", "wait 0.5");

            Assert.Equal(placed, TotemAt(distance, 3f) != null);
            Assert.Equal(!placed, Out.ToString().Contains("[message TopLeft] No Totem of Songs within the volume of a home totem."));
        }

        [Fact]
        public void Convert_LeavesNoWardBehaviour()
        {
            _ = Host;
            // A raw ward with its enabled flag set, as a save would bring it back.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(Totem.WardPrefab));
            ZNetView view = go.GetComponent<ZNetView>();
            view.GetZDO().Set(ZDOVars.s_enabled, true);

            Totem.Convert(go);

            Assert.NotNull(go.GetComponent<Totem>());
            Assert.Null(go.GetComponent<PrivateArea>());
            Assert.Empty(go.GetComponentsInChildren<GuidePoint>(true));
            Assert.Null(go.GetComponent<WearNTear>().m_onDamaged);
            Assert.False(view.GetZDO().GetBool(ZDOVars.s_enabled));
            // The ward's switch no longer answers.
            view.InvokeRPC("ToggleEnabled", 0L);
            Assert.False(view.GetZDO().GetBool(ZDOVars.s_enabled));
        }

        // Job 8: the hover names the totem and its state; a tap switches it, a hold opens the menu.
        [Fact]
        public void Use_TapSwitchesOffAndOn_HoldOpensTheMenu()
        {
            // The first "use" is a tap that switches the totem off; the hover before it captures
            // the "(on)" line.
            Run("biome Meadows", "build 0 3", "wait 0.5", "aim body", "hover", "use");
            Totem t = Assert.Single(Totem.All);
            Assert.False(t.On);
            Run("hover", "use");
            Assert.True(t.On);
            Assert.False(MenuOpen);

            // A one-second hold opens the menu and, unlike a tap, leaves the totem on.
            Run("hold 1");

            Assert.True(MenuOpen && t.On);
            string key = " | [<color=yellow><b>E</b></color>] ";
            Assert.Contains("hover: Totem of Songs (on)" + key + "Turn off" + key + "Hold: Music", Out.ToString());
            Assert.Contains("hover: Totem of Songs (off)" + key + "Turn on" + key + "Hold: Music", Out.ToString());
        }

        [Theory]
        [InlineData(true, true, true)]     // the home, own bed near
        [InlineData(true, false, false)]   // the home, only another player's bed near
        [InlineData(false, false, true)]   // a standard totem: anyone
        public void Use_OnTheHomeNeedsOwnBedNear(bool home, bool ownBed, bool switched)
        {
            Run("biome Meadows", "bed 2 2", home ? "shelter on" : "shelter off", "build 0 3", "wait 0.5");
            if (!ownBed) BedOfAnother();

            Run("aim body", "use");

            Assert.Equal(!switched, Assert.Single(Totem.All).On);
            Assert.Equal(!switched, Out.ToString().Contains("[message Center] You need your own bed near the totem."));
        }

        [Theory]
        [InlineData(false, "20", "The other Totem of Songs here is now off.")]   // volumes overlap
        [InlineData(false, "40", null)]                                         // apart
        [InlineData(false, "-18 18", "2 other Totems of Songs here are now off.")]
        [InlineData(true, "20", null)]                                          // a home is never switched off
        public void Use_SwitchingOnSwitchesOffOverlappingStandardTotems(bool home, string others, string message)
        {
            // OneOnPerArea stays off while the others are built, so they all stay on; it is
            // switched on before the new totem is used.
            Run("biome Meadows", "set Totem OneOnPerArea false", "bed 2 2", home ? "shelter on" : "shelter off");
            foreach (string x in others.Split(' ')) Run("build " + x + " 3");
            // The first "use" turns the new totem off and the second turns it back on; switching
            // on is what shuts overlapping standard totems. "-18 18" builds two totems, 18 m to
            // either side.
            Run("shelter off", "build 0 3", "set Totem OneOnPerArea true", "wait 0.5", "aim body", "use", "use");

            Totem on = TotemAt(0f, 3f);
            Assert.True(on.On);
            Assert.All(Totem.All.FindAll(t => t != on), t => Assert.Equal(message == null, t.On));
            // Exactly one notice appears, however many totems were switched off.
            Assert.Equal(message == null ? 0 : 1, Regex.Matches(Out.ToString(), " now off\\.").Count);
            if (message != null) Assert.Contains("[message TopLeft] " + message, Out.ToString());
        }

        [Theory]
        [InlineData("0.5", "0.2", true, false)]   // a tap, acted on release
        [InlineData("0.5", "1", false, true)]     // a hold past HoldTime
        [InlineData("0", "1", true, false)]       // no hold time: no menu, a press switches
        public void Use_TapOrHold_ByHoldTime(string holdTime, string hold, bool switched, bool menu)
        {
            // The hold time is set before the build; a 0.2 s hold is shorter than 0.5 s, so it is
            // released as a tap.
            Run("biome Meadows", "set Totem HoldTime " + holdTime, "build 0 3", "wait 0.5", "aim body", "hold " + hold);

            Assert.Equal(!switched, Assert.Single(Totem.All).On);
            Assert.Equal(menu, MenuOpen);
        }
    }
}
