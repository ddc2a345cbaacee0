using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TALTATO.TotemOfSongs
{
    /// <summary>
    /// The totem interface, in the game's own dressing: a recipe sheet built
    /// from the crafting panel, using the crafting panel's background and the
    /// game's own fonts, rows and menus. <see cref="IsOpen"/> is what stops the
    /// totem from opening a second time beneath it.
    /// </summary>
    internal static class MusicMenu
    {
        internal static bool IsOpen => s_root != null;

        // The totem the open menu belongs to; none while the soundtrack menu is open.
        internal static Totem CurrentTotem => s_root != null && !s_soundtrack ? s_totem : null;

        // Whether the totem plays a day track and a night track.
        private static bool DayNight => s_totem != null && s_totem.Plays == HomePlays.DayNight;

        // Layout, in pixels. The panel is a fixed size and the list scrolls.
        private const float PanelW = 1000f, Pad = 30f, LeftW = 390f, ColGap = 44f;
        private const float SetH = 36f, SetPitch = 40f, DropW = 160f, IconSize = 30f;
        private const float GroupH = 34f;
        // The panel IS the crafting panel, so every colour and texture on it is
        // the game's, greyed and evenly dimmed.
        private const float PanelLift = 0.5f, PanelShade = 0.7f;
        // The gold the game writes its selected recipe's name with.
        private static readonly Color ChosenColor = new Color(1f, 0.78f, 0.25f);
        // The colour a night track's name takes on, the counterpart to the gold by day.
        private static readonly Color NightColor = new Color(0.45f, 0.68f, 1f);
        // The rule under the title and between the rows: a 2px line in a darker
        // tone with a 1px lighter one under it.
        private static readonly Color RuleDark = new Color(0.1f, 0.1f, 0.1f, 0.6f);
        private static readonly Color RuleLight = new Color(1f, 1f, 1f, 0.18f);
        // The box behind a choice's description.
        private static readonly Color DescShade = new Color(0f, 0f, 0f, 0.55f);
        // A track row's shade.
        private static readonly Color RowShade = new Color(0f, 0f, 0f, 0.4f);
        // The background of an icon's slot.
        private static readonly Color SlotShade = new Color(0f, 0f, 0f, 0.3f);
        private static readonly Color GroupText = new Color(0.96f, 0.92f, 0.84f);
        // Each biome's own shade, for its setting row and its group header.
        private static readonly Dictionary<Heightmap.Biome, Color> BiomeShade = Modes.Shades(0.85f);

        // ---- Instance -------------------------------------------------------

        private static GameObject s_root;
        private static Totem s_totem;
        private static bool s_canEdit;
        private static uint s_rev;
        private static int s_col;
        private static readonly List<Row>[] s_cols = { new List<Row>(), new List<Row>() };
        private static readonly List<TMP_Dropdown> s_drops = new List<TMP_Dropdown>();
        private static readonly int[] s_idx = new int[2];
        private static RectTransform s_content;
        private static float s_scroll;
        private static float s_contentH, s_viewH, s_pitch, s_rowH;
        private static TMP_Text s_desc, s_hint;
        // A dropdown to open on the next frame, after the press that chose it.
        private static TMP_Dropdown s_showNext; private static Image s_slotFrame; private static int s_showFrame;
        // Pad input is ignored until this time, while and after a dropdown is open.
        private static float s_busyUntil;
        private static System.Reflection.FieldInfo s_tooltipField;
        // The frame the menu closed on: the press that closed it still blocks the
        // game's own input for a frame.
        private static int s_closedFrame = -10;
        /// <summary>
        /// Blocking holds for the frame the menu closed on and the next one, so the closing press
        /// does not reach the game's own input.
        /// </summary>
        internal static bool Blocking => s_root != null || Time.frameCount - s_closedFrame <= 1;

        // ---- Entry ----------------------------------------------------------

        internal static void Show(Totem totem)
        {
            // Only one menu exists at a time. A second Show while either menu is open does
            // nothing.
            if (IsOpen || Plugin.Instance == null || totem == null) return;
            var ig = InventoryGui.instance;
            var player = Player.m_localPlayer;
            if (ig == null || ig.m_recipeElementPrefab == null || player == null) return;
            var options = Plugin.Instance.HomeChoices(player, totem);
            if (options == null) return;
            s_totem = totem;
            // Edit rights and the revision are taken once, when the menu opens. A later revision
            // change refreshes the values but not the edit rights.
            s_canEdit = totem.CanEdit(player);
            s_rev = totem.Revision;
            // A preview side of -1 means neither side until the player picks a day or a night
            // track.
            Plugin.Instance.PreviewSide = -1;
            try { Build(ig, options); }
            catch (Exception e) { Plugin.Instance.Warn("menu build", e); Close(); }
        }

        internal static void Close()
        {
            // This is read before s_root is cleared, because the destroy, the frame stamp and the
            // selection reset below apply only to a menu that existed.
            bool was = s_root != null;
            // A changed volume switches off the other totems in reach once the
            // menu closes.
            if (s_volumeChanged && s_totem != null && s_totem.On) s_totem.SwitchOffOthers(Player.m_localPlayer);
            s_volumeChanged = false;
            // Expanded dropdowns are hidden first. Their list is made as a separate object and
            // could otherwise stay on screen after the root is destroyed.
            foreach (var d in s_drops) if (d != null && d.IsExpanded) d.Hide();
            if (was) UnityEngine.Object.Destroy(s_root);
            s_root = null;
            s_totem = null;
            s_soundtrack = false;
            s_content = null;
            s_hint = s_desc = null;
            s_showNext = null;
            s_drops.Clear();
            s_cols[0].Clear(); s_cols[1].Clear();
            if (!was) return;
            // The close frame is kept only when a menu was really open. A Close with nothing open
            // must not block input.
            s_closedFrame = Time.frameCount;
            // Clear the pad's selection: the UI navigation would resume it the
            // moment the menu is gone.
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null) es.SetSelectedGameObject(null);
        }

        // ---- Update ---------------------------------------------------------

        internal static void Update()
        {
            if (s_root == null) return;
            var p = Player.m_localPlayer;
            // The totem menu closes when the player moves more than 5 m from the totem, dies, or
            // when the inventory, the main menu or the map opens. The soundtrack menu closes only
            // on a missing or dead player.
            if (p == null || p.IsDead() || (!s_soundtrack && (s_totem == null || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Vector3.Distance(p.transform.position, s_totem.transform.position) > 5f)))
            { Close(); return; }

            // Another source's change, made under it (the console).
            if (!s_soundtrack && s_totem.Revision != s_rev) { s_rev = s_totem.Revision; RefreshValues(); }

            // A dropdown chosen on an earlier frame opens now.
            if (s_showNext != null && Time.frameCount > s_showFrame)
            {
                // The field is cleared before Show. If Show throws, the next frame will not try
                // the same dropdown again.
                var d = s_showNext; s_showNext = null;
                if (d != null) d.Show();
                // A short grace of 0.25 s after opening keeps the same pad press from also
                // reaching the menu beneath.
                s_busyUntil = Time.unscaledTime + 0.25f;
                // Nothing else runs on the frame a dropdown opens, so no navigation or press lands
                // on the rows behind it.
                return;
            }
            bool open = false;
            foreach (var d in s_drops) if (d != null && d.IsExpanded) { open = true; break; }
            // While a dropdown is open, and shortly after, the pad belongs to it;
            // B or Esc closes it.
            if (open) s_busyUntil = Time.unscaledTime + 0.25f;
            if (open || Time.unscaledTime < s_busyUntil)
            {
                // Only an open dropdown takes B or Esc. During the grace after it closes, those
                // presses are swallowed, so they do not also close the menu.
                if (open && (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape)))
                    foreach (var d in s_drops) if (d != null && d.IsExpanded) d.Hide();
                return;
            }

            // A UI press can keep EventSystem's pad selection on one of our
            // controls; drop it so the pad works the menu's own cursor.
            ReleaseSelection();

            // On the totem menu the Use key that opened it also closes it. The soundtrack menu
            // does not take Use.
            if (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape) || (!s_soundtrack && ZInput.GetButtonDown("Use")))
                { if (s_soundtrack) Plugin.Instance.ChooseSoundtrack(null); Close(); return; }

            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) Move(-1);
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) Move(+1);

            var cur = Cursor();
            if (cur != null && cur.Step != null)
            {
                int dir = StepInput();
                // A locked row ignores the stepping, but the cursor can still rest on it.
                if (dir != 0 && !cur.Locked) { cur.Step(dir); RefreshValues(); }
            }
            else
            {
                // Not on a value row: left and right switch columns.
                s_stepDir = 0;
                if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) SetColumn(0);
                if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) SetColumn(1);
            }

            if (ZInput.GetButtonDown("JoyButtonA")) Activate();
            if (ZInput.GetButtonDown("JoyButtonX")) Activate(night: true);

            float wheel = ZInput.GetMouseScrollWheel();
            // One notch of the wheel scrolls two row pitches. Wheel up moves toward the top.
            if (wheel != 0f) ScrollBy(wheel > 0f ? -2f * s_pitch : 2f * s_pitch);

            // The cursor is drawn only while the pad is active. A mouse user sees the game's own
            // hover instead.
            RefreshCursor(ZInput.IsGamepadActive());
        }

        // Drops the EventSystem's selection when it sits on one of the menu's controls.
        private static void ReleaseSelection()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null || s_root == null) return;
            var sel = es.currentSelectedGameObject;
            if (sel != null && sel.transform.IsChildOf(s_root.transform)) es.SetSelectedGameObject(null);
        }

        // Step repeat for the value rows: first move at once, then paced.
        private static int s_stepDir;
        private static float s_stepNext;
        private static int StepInput()
        {
            bool l = ZInput.GetButton("JoyDPadLeft") || ZInput.GetButton("JoyLStickLeft");
            bool r = ZInput.GetButton("JoyDPadRight") || ZInput.GetButton("JoyLStickRight");
            // Left and right held together cancel out, the same as neither.
            int dir = l == r ? 0 : (l ? -1 : 1);
            if (dir == 0) { s_stepDir = 0; return 0; }
            // A new direction steps at once, then waits 0.4 s before it repeats.
            if (dir != s_stepDir) { s_stepDir = dir; s_stepNext = Time.unscaledTime + 0.4f; return dir; }
            if (Time.unscaledTime < s_stepNext) return 0;
            // After the first delay the step repeats every 0.06 s while the stick is held.
            s_stepNext = Time.unscaledTime + 0.06f;
            return dir;
        }

        // ---- Structure ------------------------------------------------------
        //
        // Every control is a copy of a live instance, so its size, font and look
        // are whatever the loaded stylesheet says they are. The same holds for the
        // panel and the rows: they are the crafting panel's own pieces.

        private static RectTransform NewRoot(InventoryGui ig)
        {
            var canvas = ig.GetComponentInParent<Canvas>();
            if (canvas == null) throw new InvalidOperationException("no canvas above InventoryGui");
            s_root = new GameObject("TALTATO_MusicMenu", typeof(RectTransform));
            // The root is built inactive and turned on only when it is complete, so nothing is
            // drawn or hit half-made.
            s_root.SetActive(false);
            var rt = (RectTransform)s_root.transform;
            // The root sits under the root canvas with full-screen anchors. The dim then covers
            // the whole screen, and SetAsLastSibling draws it over the game's panels.
            rt.SetParent(canvas.rootCanvas.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.SetAsLastSibling();
            // The game's own overlay behind its own panels while they are open.
            var dim = s_root.AddComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, 0.5f);
            var src = (RectTransform)ig.m_recipeElementPrefab.transform;
            // A recipe row shorter than 16 px is taken as unusable, and 32 px is used instead.
            s_rowH = src.sizeDelta.y >= 16f ? src.sizeDelta.y : 32f;
            // The pitch is the recipe list's spacing, but never less than a row's height, so rows
            // never overlap.
            s_pitch = Mathf.Max(ig.m_recipeListSpace, s_rowH);
            return rt;
        }

        // The totem menu: the settings on the left, the tracks grouped by biome
        // on the right, the description and the hints below.
        private static void Build(InventoryGui ig, List<OstCatalog.Entry> choices)
        {
            var rt = NewRoot(ig);
            var holder = NewRect("Templates", rt);
            // The holder is inactive, so the harvested template copies stay hidden. It is
            // destroyed once every control has been copied from it.
            holder.gameObject.SetActive(false);
            var k = Harvest(ig, holder);

            int n = OstCatalog.BiomeOrder.Length;
            // The settings the player decides before the music they allow.
            const float TopH = 84f;
            float setH = n * SetPitch;
            // The left column holds one row per biome, an 18 px gap with its rule, and 80 px for
            // the combat and raid rows.
            float topSetsH = setH + 18f + 80f;      // Combat music and Raid remix
            float boxTop = 58f;
            // The box is as tall as the left column, but never shorter than the heading plus eight
            // track rows. Example: with 9 biomes and a 36 px pitch this is max(360 + 98, 58 + 288)
            // = 458.
            float boxH = Mathf.Max(topSetsH, boxTop + 8f * s_pitch);
            // The description starts 22 px below the box.
            float listTop = TopH + boxH + 22f;
            // Below the box come the 66 px description, an 8 px gap, the 28 px hint and a 24 px
            // margin.
            float contentH = listTop + 66f + 8f + 28f + 24f;
            float rightX = Pad + LeftW + ColGap, rightEnd = PanelW - Pad;

            var panel = NewRect("Panel", rt);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            panel.sizeDelta = new Vector2(PanelW, contentH);
            Background(ig, panel.gameObject.AddComponent<Image>());

            // The home's own name on a home totem, the generic name otherwise.
            string title = !s_totem.IsHome ? Totem.Name : Plugin.HomeName(s_totem.transform.position) ?? "";
            Place(Label(k.Title, panel, "Soundtrack", TextAlignmentOptions.Center).rectTransform, Pad, Pad + LeftW, 20f, 48f);
            var titleText = Label(k.Title, panel, title, TextAlignmentOptions.Center);
            Place(titleText.rectTransform, rightX, rightEnd, 20f, 48f);
            NoWrap(titleText);
            // The right inset of the rule is PanelW - Pad - LeftW, so the left rule ends at Pad +
            // LeftW, the left column's edge.
            HRule(panel, Pad, PanelW - Pad - LeftW, TopH - 12f);
            HRule(panel, rightX, Pad, TopH - 12f);
            // The vertical rule sits halfway through the gap between the two columns.
            VRule(panel, Pad + LeftW + ColGap / 2f, 26f, TopH + boxH - 20f - 6f);

            // The description in its own darker box below both columns.
            Place(Shade(panel, DescShade), Pad, PanelW - Pad, listTop - 8f, 78f);
            s_desc = Label(k.Body, panel, "", TextAlignmentOptions.TopLeft);
            Place(s_desc.rectTransform, 42f, PanelW - 42f, listTop - 2f, 66f);
            s_hint = Label(k.Body, panel, "", TextAlignmentOptions.Center);
            Place(s_hint.rectTransform, Pad, PanelW - Pad, listTop + 66f + 8f, 28f);

            // Left column: one setting per biome, with its name and the icons.
            var bio = NewRect("Biomes", panel);
            Place(bio, Pad, Pad + LeftW, TopH, topSetsH);
            for (int i = 0; i < n; i++)
            {
                var b = OstCatalog.BiomeOrder[i];
                var offered = Modes.For(b);
                var opts = new string[offered.Length];
                for (int m = 0; m < offered.Length; m++) opts[m] = Modes.Label(offered[m]);
                bool unseen;
                Sprite icon = Plugin.Instance.BiomeIcon(b, out unseen);
                // A biome's icon is drawn black when it is flagged this way, so an undiscovered
                // biome looks the way an unseen item does.
                var row = SettingRow(k, bio, i * SetPitch, 0, BiomeName(b), ModeDesc(b), true, icon, unseen: unseen);
                // Each biome's own shade, where it has one, and its name light
                // over it, as in the group header.
                if (BiomeShade.TryGetValue(b, out var shade))
                {
                    Shade((RectTransform)row.Name.transform.parent, shade);
                    row.Name.color = row.BaseColor = GroupText;
                }
                // A mode not offered for that biome reads as the first option, because a missing
                // index of -1 is lifted to 0.
                Choice(k, row, 0, opts, () => Math.Max(0, Array.IndexOf(offered, Plugin.Instance.ModeOf(b))), v =>
                {
                    Plugin.Instance.SetMode(b, offered[v]);
                });
            }

            HRule(bio, 8f, 8f, n * SetPitch + 7f);

            var combat = SettingRow(k, bio, n * SetPitch + 18f, 0, "Combat music",
                "An OST when a real fight starts, whatever the biome's mode.", false, null);
            OnOff(k, combat, 0, () => Plugin.Instance.CombatOn, v => Plugin.Instance.CombatOn = v);
            var remix = SettingRow(k, bio, n * SetPitch + 18f + SetPitch, 0, "Raid remix",
                "Raids play this mod's combat music: Hildir's, the Mistlands' and Jotun Invasion their own track, the others a combat track. Off: the game's raid music.", false, null);
            OnOff(k, remix, 0, () => Plugin.Instance.RaidRemix, v => Plugin.Instance.RaidRemix = v);

            // Plays heads the right column, above the tracks.
            var chosenTotem = s_totem;
            var whenBox = NewRect("When", panel);
            Place(whenBox, rightX, rightEnd, TopH, SetPitch);
            var when = SettingRow(k, whenBox, 0f, 1, "Plays", PlaysDesc(), false, null);
            var playOpts = new string[Modes.PlaysOrder.Length];
            for (int i = 0; i < playOpts.Length; i++) playOpts[i] = Modes.Label(Modes.PlaysOrder[i]);
            Choice(k, when, 1, playOpts, () => Array.IndexOf(Modes.PlaysOrder, chosenTotem.Plays), v =>
                chosenTotem.SetPlays(Modes.PlaysOrder[v]));
            // A player who cannot edit still sees Plays, but cannot step it, and its dropdown does
            // not respond.
            when.Locked = !s_canEdit;
            if (when.Drop != null) when.Drop.interactable = s_canEdit;

            HRule(panel, rightX, Pad, TopH + SetPitch + 7f);

            // Right column: the tracks, which scrolls below its own heading.
            var list = NewRect("List", panel);
            // The scroll view spans the box below the heading, less the volume row and a 10 px
            // gap.
            s_viewH = boxH - boxTop - SetPitch - 10f;
            Place(list, rightX, rightEnd, TopH + boxTop, s_viewH);
            list.gameObject.AddComponent<RectMask2D>();
            s_content = NewRect("Content", list);
            s_content.anchorMin = new Vector2(0f, 1f);
            s_content.anchorMax = new Vector2(1f, 1f);
            s_content.pivot = new Vector2(0.5f, 1f);

            // Ids are compared ignoring case, the same as the per-track checks in ListTrack.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in choices) ids.Add(e.Id);
            string hostile = BiomeNames(Plugin.Instance.HostileBiomes);

            float y = 0f;
            foreach (var e in choices)
                if (e.Biome == Heightmap.Biome.None) { ListTrack(k, e, y, 8f); y += s_pitch; }

            TrackRow(k, s_content, y, 8f, null, iconSlot: true, "Automatic",
                "The music of the biome you are in." + (hostile.Length > 0 ? " In " + hostile + ": the music of a biome whose boss you defeated." : ""),
                () => chosenTotem.SetDay(""), () => string.IsNullOrEmpty(chosenTotem.Day) || !ids.Contains(chosenTotem.Day),
                () => chosenTotem.SetNight(""), () => string.IsNullOrEmpty(chosenTotem.Night) || !ids.Contains(chosenTotem.Night));
            y += s_pitch;

            Heightmap.Biome last = Heightmap.Biome.None;
            foreach (var e in choices)
            {
                if (e.Biome == Heightmap.Biome.None) continue;
                // The choices are ordered by biome, so a new biome starts its
                // group -- and a header has to be the row that sits above it.
                float header = -1f;
                if (e.Biome != last)
                {
                    last = e.Biome;
                    // Each group starts 8 px below the row above it, and its first track 4 px
                    // below the header.
                    header = y + 8f;
                    Group(k, s_content, header, last);
                    y = header + GroupH + 4f;
                }
                var tr = ListTrack(k, e, y, 8f);
                // A group's first track takes the header's top as its own. That way EnsureVisible
                // scrolls the header into view along with the track, and not just the row under
                // it.
                if (header >= 0f) tr.Top = header;
                y += s_pitch;
            }
            // With no tracks offered, a hint takes the place of the list so the view is not left
            // empty.
            if (choices.Count == 0)
            {
                Place(Label(k.Body, s_content, "Explore, craft and defeat bosses to unlock more tracks.", TextAlignmentOptions.TopLeft).rectTransform, 14f, rightEnd - rightX - 8f, y + 8f, 2f * s_pitch);
                y += 8f + 2f * s_pitch;
            }

            s_contentH = y;
            s_content.sizeDelta = new Vector2(0f, y);

            // Volume on the right, under the tracks.
            HRule(panel, rightX, Pad, TopH + boxH - SetPitch - 5f);
            var volBox = NewRect("Volume", panel);
            Place(volBox, rightX, rightEnd, TopH + boxH - SetPitch, SetPitch);
            var volRow = SettingRow(k, volBox, 0f, 1, "Volume", VolumeDesc(chosenTotem), false, null);
            volRow.Locked = !s_canEdit;
            // The volume runs from 4 to 30, in whole metres.
            Slide(k, volRow, 1, "Volume", 4f, 30f, () => chosenTotem.Volume, v =>
            {
                chosenTotem.SetVolume(v);
                // The other totems in reach are switched off when the menu closes.
                s_volumeChanged = true;
            });

            // This must run after every copy of the templates has been made.
            UnityEngine.Object.DestroyImmediate(holder.gameObject);
            s_col = 0;
            s_idx[0] = 0;
            s_idx[1] = 0;
            // Lead with what you are on, not the top of the list.
            for (int i = 0; i < s_cols[1].Count; i++)
                if (s_cols[1][i].InList && s_cols[1][i].Chosen != null && s_cols[1][i].Chosen()) { s_idx[1] = i; break; }
            s_scroll = 0f;
            EnsureVisible(s_cols[1].Count > 0 ? s_cols[1][s_idx[1]] : null);
            RefreshValues();
            // This forces the first RefreshCursor to draw, whatever key it held before.
            s_viewKey = -1;
            s_root.SetActive(true);
            RefreshCursor(ZInput.IsGamepadActive());
        }

        private static Kit Harvest(InventoryGui ig, Transform holder)
        {
            var k = new Kit { Ig = ig };
            // Each text template falls back to the one before it, so only RowText and the first of
            // the chain can fail the check below.
            k.Title = ig.m_craftingStationName != null ? ig.m_craftingStationName : ig.m_recipeName;
            k.Head = ig.m_recipeName != null ? ig.m_recipeName : k.Title;
            k.Body = ig.m_recipeDecription != null ? ig.m_recipeDecription : k.Head;

            var elem = ig.m_recipeElementPrefab.transform;
            var name = elem.Find("name");
            k.RowText = name != null ? name.GetComponent<TMP_Text>() : elem.GetComponentInChildren<TMP_Text>(true);
            var sel = elem.Find("selected");
            k.Bar = sel != null ? sel.GetComponent<Image>() : null;

            // The hotbar's slot background, drawn under every icon.
            s_slotFrame = null;
            var hud = Hud.instance != null ? Hud.instance.GetComponentInChildren<HotkeyBar>(true) : null;
            if (hud != null && hud.m_elementPrefab != null)
                foreach (var img in hud.m_elementPrefab.GetComponentsInChildren<Image>(true))
                    if (img.name == "bkg") { s_slotFrame = img; break; }

            // The rows and labels cannot be built without these texts, so the build is stopped,
            // and Show closes the menu.
            if (k.Title == null || k.Body == null || k.RowText == null)
                throw new InvalidOperationException("no text templates in InventoryGui");

            // The settings sheet's own toggle, dropdown and slider, for the same
            // reason: not one of them is written by this mod.
            var st = Menu.instance != null ? Menu.instance.m_settingsPrefab : null;
            // Without the settings sheet the menu still builds, using the plain value texts
            // instead of the game's controls.
            if (st == null) return k;
            foreach (var t in st.GetComponentsInChildren<Toggle>(true))
                if (t != null && t.GetComponentInParent<TMP_Dropdown>(true) == null)
                    { k.Toggle = Copy(t, holder, new Vector2(24f, 24f), out k.ToggleSize); break; }
            foreach (var d in st.GetComponentsInChildren<TMP_Dropdown>(true))
                if (d != null && d.template != null)
                    { k.Drop = Copy(d, holder, new Vector2(DropW, GroupH), out k.DropSize); break; }
            foreach (var s in st.GetComponentsInChildren<Slider>(true))
                if (s != null)
                    { k.Slider = Copy(s, holder, new Vector2(DropW, 20f), out k.SliderSize); break; }
            return k;
        }

        // Instantiates a live control out of the game's own panel and strips off
        // whatever would make it anything but one more.
        private static GameObject Copy(Component control, Transform holder, Vector2 fallback, out Vector2 size)
        {
            var rt = (RectTransform)control.transform;
            size = rt.rect.size;
            // The size falls back from the live rect to sizeDelta and then to the fallback,
            // because an inactive prefab can report zero.
            if (size.x < 1f || size.y < 1f) size = rt.sizeDelta;
            if (size.x < 1f || size.y < 1f) size = fallback;
            var go = UnityEngine.Object.Instantiate(control.gameObject, holder, false);
            StripLocalize(go);
            foreach (var t in go.GetComponentsInChildren<Valheim.SettingsGui.SettingsTooltip>(true))
            {
                if (s_tooltipField == null)
                    s_tooltipField = typeof(Valheim.SettingsGui.SettingsTooltip).GetField("m_tooltip",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var box = s_tooltipField != null ? s_tooltipField.GetValue(t) as GameObject : null;
                // The tooltip box is destroyed only when it belongs to the copy, so the game's
                // shared tooltip is never removed.
                if (box != null && box != go && box.transform.IsChildOf(go.transform)) UnityEngine.Object.DestroyImmediate(box);
                UnityEngine.Object.DestroyImmediate(t);
            }
            foreach (var hint in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (hint.m_hint != null && hint.m_hint != go && hint.m_hint.transform.IsChildOf(go.transform))
                    UnityEngine.Object.DestroyImmediate(hint.m_hint);
                UnityEngine.Object.DestroyImmediate(hint);
            }
            // Its own ContentSizeFitter would resize a control whose height the
            // row below it depends on.
            foreach (var fitter in go.GetComponentsInChildren<ContentSizeFitter>(true))
                UnityEngine.Object.DestroyImmediate(fitter);
            StripTooltips(go);
            return go;
        }

        // A setting row, named and with its optional icon: what every biome's
        // mode, the combat music and the plays setting all are.
        private static Row SettingRow(Kit k, RectTransform parent, float y, int col, string label, string desc, bool iconSlot, Sprite icon, bool unseen = false)
        {
            var rt = NewRect("Row", parent);
            Stretch(rt, y + 2f, SetH);
            const float Indent = 12f;
            rt.gameObject.AddComponent<Image>().color = Color.clear;
            AddHover(rt.gameObject, col, s_cols[col].Count);
            var row = new Row { Desc = desc, Y = y, Top = y };
            // The cursor highlight first, so it sits under the icon and the text.
            row.Cursor = Bar(k, rt);
            float x = Indent;
            if (iconSlot) { Icon(rt, x, icon, unseen); x += IconSize + 8f; }
            row.Name = Label(k.RowText, rt, label, TextAlignmentOptions.MidlineLeft);
            Fill(row.Name.rectTransform, x, 184f);
            NoWrap(row.Name);
            row.BaseColor = row.Name.color;
            s_cols[col].Add(row);
            return row;
        }

        // Attaches the row's choice control: the game's own dropdown when there
        // is one, else the same value at the same spot as a click-to-cycle text.
        private static void Choice(Kit k, Row r, int col, string[] options, Func<int> get, Action<int> set)
        {
            var rt = (RectTransform)r.Name.transform.parent;
            // The index is looked up before any control is added. The row must already be in its
            // column, which SettingRow does.
            int idx = s_cols[col].IndexOf(r);
            if (k.Drop == null) { ValueText(k, r, rt, options, get, set); return; }
            var go = UnityEngine.Object.Instantiate(k.Drop, rt, false);
            go.name = "Dropdown";
            go.SetActive(true);
            var d = go.GetComponent<TMP_Dropdown>();
            // Only the caption and the item template keep their texts.
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
                if (t.gameObject != go && t != d.captionText && t != d.itemText && !t.transform.IsChildOf(d.template))
                    t.gameObject.SetActive(false);
            var dropRt = (RectTransform)go.transform;
            dropRt.anchorMin = dropRt.anchorMax = new Vector2(1f, 0.5f);
            dropRt.pivot = new Vector2(1f, 0.5f);
            dropRt.anchoredPosition = new Vector2(-10f, 0f);
            dropRt.sizeDelta = new Vector2(DropW, Mathf.Min(k.DropSize.y, GroupH));
            // A new event drops the listeners the copy brought with it from the settings sheet.
            d.onValueChanged = new TMP_Dropdown.DropdownEvent();
            d.ClearOptions();
            d.AddOptions(new List<string>(options));
            d.navigation = new Navigation { mode = Navigation.Mode.None };
            // A pick with the mouse also moves the pad cursor onto this row, so the two stay in
            // step.
            d.onValueChanged.AddListener(v => { s_col = col; s_idx[col] = idx; set(v); RefreshValues(); });
            r.Drop = d;
            // The value is clamped, so a get that returns -1 or a value past the end never reaches
            // the dropdown.
            r.Refresh = () => { d.SetValueWithoutNotify(Mathf.Clamp(get(), 0, options.Length - 1)); d.RefreshShownValue(); };
            s_drops.Add(d);
        }

        // On a row, a toggle of the settings' own; with no copy, an Off/On text.
        private static void OnOff(Kit k, Row r, int col, Func<bool> get, Action<bool> set)
        {
            var rt = (RectTransform)r.Name.transform.parent;
            int idx = s_cols[col].IndexOf(r);
            if (k.Toggle == null)
            {
                ValueText(k, r, rt, new[] { "Off", "On" }, () => get() ? 1 : 0, v => set(v == 1));
                return;
            }
            var tog = Box(k, rt, 10f);
            tog.onValueChanged.AddListener(v => { s_col = col; s_idx[col] = idx; set(v); RefreshValues(); });
            r.Tog = tog;
            r.Refresh = () => tog.SetIsOnWithoutNotify(get());
        }

        private static void Slide(Kit k, Row r, int col, string label, float min, float max, Func<float> get, Action<float> set)
        {
            var rt = (RectTransform)r.Name.transform.parent;
            int idx = s_cols[col].IndexOf(r);
            Action caption = () => SetText(r.Name, label + ": " + Mathf.RoundToInt(get()) + " m");
            // A pad step rounds the value to a whole metre, adds one and clamps it. Example: 29.6
            // steps to 30 + 1, which is clamped to 30.
            r.Step = d => set(Mathf.Clamp(Mathf.Round(get()) + d, min, max));
            if (k.Slider == null)
            {
                // A press cycles, and the next up after the farthest is the near end.
                r.Click = () => set(get() >= max ? min : Mathf.Min(max, Mathf.Round(get()) + 2f));
                r.Refresh = caption;
                return;
            }
            var go = UnityEngine.Object.Instantiate(k.Slider, rt, false);
            go.name = "Slider";
            go.SetActive(true);
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true)) t.gameObject.SetActive(false);
            var br = (RectTransform)go.transform;
            br.anchorMin = br.anchorMax = new Vector2(1f, 0.5f);
            br.pivot = new Vector2(1f, 0.5f);
            br.anchoredPosition = new Vector2(-10f, 0f);
            br.sizeDelta = new Vector2(DropW, Mathf.Min(k.SliderSize.y, GroupH));
            var s = go.GetComponent<Slider>();
            s.onValueChanged = new Slider.SliderEvent();
            s.minValue = min;
            s.maxValue = max;
            s.wholeNumbers = true;
            s.navigation = new Navigation { mode = Navigation.Mode.None };
            s.onValueChanged.AddListener(v => { s_col = col; s_idx[col] = idx; set(v); RefreshValues(); });
            // The slider is disabled whenever the row is locked, and the caption always shows the
            // value rounded to a metre.
            r.Refresh = () => { s.SetValueWithoutNotify(get()); s.interactable = !r.Locked; caption(); };
        }

        private static void SetText(TMP_Text t, string text)
        {
            foreach (var x in t.GetComponentsInChildren<TMP_Text>(true)) x.text = text;
        }

        // A value with no control behind it: a click moves it on to the next option.

        private static void ValueText(Kit k, Row r, RectTransform rt, string[] options, Func<int> get, Action<int> set)
        {
            var text = Label(k.RowText, rt, "", TextAlignmentOptions.MidlineRight);
            Fill(text.rectTransform, 8f, 14f);
            // A click wraps round to the first option after the last one.
            r.Click = () => set((get() + 1) % options.Length);
            r.Refresh = () => text.text = options[Mathf.Clamp(get(), 0, options.Length - 1)];
        }

        // A copy of the settings' toggle, right-aligned on its row at the
        // copy's own size.
        private static Toggle Box(Kit k, RectTransform parent, float right)
        {
            var go = UnityEngine.Object.Instantiate(k.Toggle, parent, false);
            go.name = "Box";
            go.SetActive(true);
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
                if (t.gameObject != go) t.gameObject.SetActive(false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-right, 0f);
            rt.sizeDelta = k.ToggleSize;
            var tog = go.GetComponent<Toggle>();
            tog.onValueChanged = new Toggle.ToggleEvent();
            // The copy is taken out of any group, because a toggle group would switch the other
            // boxes off.
            tog.group = null;
            // The navigation would pick a fresh control once closed, from a stale
            // selection; the cursor that is drawn is the one we made.
            tog.navigation = new Navigation { mode = Navigation.Mode.None };
            // The whole box is the button: its own graphic for the ring, and one
            // transparent image where the toggle had none.
            var block = go.GetComponent<Graphic>();
            if (block == null) { block = go.AddComponent<Image>(); block.color = Color.clear; }
            // Only the one graphic takes pointer hits, so a click anywhere on the box reaches this
            // toggle.
            foreach (var g in go.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = g == block;
            return tog;
        }

        // A track row: its name, and a day box with a night box beside it.
        private static Row TrackRow(Kit k, RectTransform parent, float y, float indent, Sprite icon,
            bool iconSlot, string label, string desc, Action choose, Func<bool> chosen,
            Action chooseNight, Func<bool> chosenNight)
        {
            var row = ElementRow(k, parent, y, 1, label, desc, out var go);
            // ElementRow has just added the row, so it is the last one in column 1.
            int idx = s_cols[1].Count - 1;
            row.Click = choose;
            row.Chosen = chosen;
            row.ClickNight = chooseNight;
            row.ChosenNight = chosenNight;
            row.InList = true;
            // Its own slot covers the icon either way: name and pictures centre alike.
            if (iconSlot) { Icon((RectTransform)go.transform, indent, icon); indent += IconSize + 8f; }
            Fill(row.Name.rectTransform, indent,
                (k.Toggle != null ? k.ToggleSize.x : 0f) + 26f);
            if (k.Toggle != null)
            {
                var day = Box(k, (RectTransform)go.transform, 12f);
                day.onValueChanged.AddListener(v => OnClick(1, idx));
                var ng = Box(k, (RectTransform)go.transform, 12f);
                ng.onValueChanged.AddListener(v => OnClick(1, idx, night: true));
                row.Tog = day;
                row.Night = ng;
                // The day box in the day gold, the night box in the night blue.
                var dayTint = Tint(day, ChosenColor);
                // The night box always shows its tint. The day box takes its gold only when a
                // night track exists.
                Tint(ng, NightColor)(true);
                var name = row.Name.rectTransform;
                float w = k.ToggleSize.x;
                row.Refresh = () =>
                {
                    bool dayNight = DayNight;
                    day.SetIsOnWithoutNotify(chosen());
                    ng.SetIsOnWithoutNotify(dayNight && chosenNight());
                    // Without a night track the night box is hidden and the day
                    // box takes its place.
                    ng.gameObject.SetActive(dayNight);
                    day.interactable = ng.interactable = s_canEdit;
                    dayTint(dayNight);
                    ((RectTransform)day.transform).anchoredPosition = new Vector2(-(dayNight ? 12f + w + 6f : 12f), 0f);
                    name.offsetMax = new Vector2(-(dayNight ? 2f * w + 6f : w) - 26f, 0f);
                };
            }
            return row;
        }

        // The bare row copied from the recipe list: its own background image,
        // its name child filled and laid out by us.
        private static Row ElementRow(Kit k, RectTransform parent, float y, int col, string label, string desc, out GameObject go)
        {
            go = NewElement(k.Ig, parent, y);
            Shade((RectTransform)go.transform, RowShade);
            int idx = s_cols[col].Count;
            AddHover(go, col, idx);
            var row = new Row { Desc = desc, Y = y, Top = y };

            var name = go.transform.Find("name");
            row.Name = name != null ? name.GetComponent<TMP_Text>() : go.GetComponentInChildren<TMP_Text>(true);
            if (row.Name == null) throw new InvalidOperationException("recipe element without a name text");
            foreach (var t in row.Name.GetComponentsInChildren<TMP_Text>(true)) t.text = label;
            row.BaseColor = row.Name.color;
            Fill(row.Name.rectTransform, 16f, 16f);
            NoWrap(row.Name);

            var sel = go.transform.Find("selected");
            row.Cursor = sel != null ? sel.gameObject : null;

            var btn = go.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(() => OnClick(col, idx));
                btn.navigation = new Navigation { mode = Navigation.Mode.None };
            }
            s_cols[col].Add(row);
            return row;
        }
        // ---- The soundtrack menu --------------------------------------------
        //
        // Built like the totem's: the inventory's own panel and rows, so not one
        // of the menu's parts is this mod's. The pad works it like the totem's.

        internal static void ShowSoundtrack()
        {
            if (IsOpen || Plugin.Instance == null) return;
            var ig = InventoryGui.instance;
            if (ig == null || ig.m_recipeElementPrefab == null || Player.m_localPlayer == null) return;
            s_soundtrack = true;
            try { BuildSoundtrack(ig); }
            catch (Exception e) { Plugin.Instance.Warn("soundtrack build", e); Close(); }
        }

        // The menu to pick the overall soundtrack.
        private static void BuildSoundtrack(InventoryGui ig)
        {
            var rt = NewRoot(ig);
            var holder = NewRect("Templates", rt);
            holder.gameObject.SetActive(false);
            var k = Harvest(ig, holder);

            int n = Soundtracks.Length;
            const float TopH = 84f;
            float descTop = TopH + n * s_pitch + 22f;
            float panelH = descTop + 66f + 8f + 56f + 20f;
            var panel = NewRect("Panel", rt);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            panel.sizeDelta = new Vector2(620f, panelH);
            Background(ig, panel.gameObject.AddComponent<Image>());

            Place(Label(k.Title, panel, "Select your soundtrack", TextAlignmentOptions.Center).rectTransform, Pad, 620f - Pad, 20f, 48f);
            var list = NewRect("Choices", panel);
            Place(list, Pad, 620f - Pad, TopH, n * s_pitch);
            for (int i = 0; i < n; i++)
            {
                var s = Soundtracks[i];
                ElementRow(k, list, i * s_pitch, 0, Modes.Label(s), SoundtrackDesc(s), out _)
                    .Click = () => { Plugin.Instance.ChooseSoundtrack(s); Close(); };
            }

            Place(Shade(panel, DescShade), Pad, 620f - Pad, descTop - 8f, 78f);
            s_desc = Label(k.Body, panel, "", TextAlignmentOptions.TopLeft);
            Place(s_desc.rectTransform, 42f, 620f - 42f, descTop - 2f, 66f);
            Place(Label(k.Body, panel, "You can change your settings by building a Totem of Songs.", TextAlignmentOptions.Center).rectTransform, Pad, 620f - Pad, descTop + 66f + 8f, 28f);
            s_hint = Label(k.Body, panel, "", TextAlignmentOptions.Center);
            Place(s_hint.rectTransform, Pad, 620f - Pad, descTop + 66f + 8f + 28f, 28f);

            UnityEngine.Object.DestroyImmediate(holder.gameObject);
            s_col = 0;
            // The soundtrack menu starts on its last choice, because the index is set to n - 1.
            s_idx[0] = n - 1;   // start on the last choice, not the top
            s_idx[1] = 0;
            RefreshValues();
            s_viewKey = -1;
            s_root.SetActive(true);
            RefreshCursor(ZInput.IsGamepadActive());
        }

        private static string SoundtrackDesc(Soundtrack s)
        {
            switch (s)
            {
                case Soundtrack.Vanilla: return "The game's music everywhere, as without this mod.";
                case Soundtrack.Silent: return "No game music, except bosses, places and traders.";
                case Soundtrack.SilentNight: return "The game's music by day, silence at night.";
                case Soundtrack.SilentDay: return "Silence by day, the game's music at night.";
                case Soundtrack.Dramatic: return "The game's music by day, silence at night and in storms. The Ashlands are always silent.";
                default: return "The author's settings: silence, with night music in the Swamp and the Mistlands and sailing music by day in calm weather.";
            }
        }

        // A biome's mode description, with the sentences that only apply to
        // some biomes.
        private static string ModeDesc(Heightmap.Biome b)
        {
            // The Ocean text alone mentions sailing. The Ashlands get no Dramatic line, and the
            // Mistlands alone get a creepy mix.
            string d = (b == Heightmap.Biome.Ocean ? "Also the sailing music, except on the way to the Ashlands. " : "")
                + "Vanilla: the game's music. Silent: none except bosses, places and traders. Silent night: silent at night. Silent day: silent by day.";
            if (b != Heightmap.Biome.AshLands) d += " Dramatic: silent at night and in storms.";
            if (b == Heightmap.Biome.Mistlands) d += "\nCreepy mix: silent, and at night Kneel to The Seeker Queen (ambient).";
            return d;
        }

        // Tints the settings' own toggle in a colour: the check takes the
        // colour, and the box around it a lighter mix of it.
        private static Action<bool> Tint(Toggle t, Color c)
        {
            var check = t.graphic;
            var box = t.targetGraphic;
            Color c0 = check != null ? check.color : Color.white;
            Color b0 = box != null ? box.color : Color.white;
            Color tint = Color.Lerp(Color.white, c, 0.6f);
            return on =>
            {
                // The check keeps its own alpha and takes only the colour's hue.
                if (check != null) check.color = on ? new Color(c.r, c.g, c.b, c0.a) : c0;
                // The box is multiplied by a mix that is 60% of the way to the colour, so it stays
                // lighter than the check.
                if (box != null && box != check) box.color = on ? b0 * tint : b0;
            };
        }

        // A biome's group header in the track list: its icon and its name,
        // over the biome's own shade.
        private static void Group(Kit k, RectTransform parent, float y, Heightmap.Biome b)
        {
            var rt = NewRect("Group", parent);
            Stretch(rt, y, GroupH);
            const float LeftX = 8f;
            bool unseen;
            Sprite sprite = Plugin.Instance.BiomeIcon(b, out unseen);
            Icon(rt, LeftX, sprite, unseen: unseen);
            var name = Label(k.Head, rt, BiomeName(b), TextAlignmentOptions.MidlineLeft);
            // Auto sizing is turned off. The header is 72% of the heading size, but never under
            // 15.
            foreach (var t in name.GetComponentsInChildren<TMP_Text>(true)) { t.enableAutoSizing = false; t.fontSize = Mathf.Max(15f, k.Head.fontSize * 0.72f); }
            Fill(name.rectTransform, LeftX + IconSize + 8f, 8f);
            NoWrap(name);
            // A biome with no shade of its own uses the track rows' shade.
            if (!BiomeShade.TryGetValue(b, out Color shade)) shade = RowShade;
            Shade(rt, shade);
            foreach (var t in name.GetComponentsInChildren<TMP_Text>(true)) t.color = GroupText;
        }

        private static Row ListTrack(Kit k, OstCatalog.Entry e, float y, float indent)
        {
            string id = e.Id;
            var t = s_totem;
            return TrackRow(k, s_content, y, indent, e.Icon, true, e.Short,
                string.IsNullOrEmpty(e.Where) ? e.Title : e.Title + "\n" + e.Where,
                () => t.SetDay(id), () => string.Equals(t.Day, id, StringComparison.OrdinalIgnoreCase),
                () => t.SetNight(id), () => string.Equals(t.Night, id, StringComparison.OrdinalIgnoreCase));
        }

        // ---- Texts ----------------------------------------------------------

        private static string PlaysDesc()
        {
            string t = "Always: day and night. Day only: stops at night. Night only: stops by day. Day/Night: yellow box = day track, blue box = night track.";
            if (!s_canEdit) t += "\nOnly a player with their own bed near this home totem can change its music.";
            return t;
        }

        private static string VolumeDesc(Totem t)
        {
            string d = t.IsHome
                ? "Home totem. Within this range its music plays over every other totem, and no other totem can be built. It plays this far, or in the whole home area with LocationIntro."
                : "How far this totem plays. Outside the range of a home totem it plays over the home music. Turning it up turns off the other standard totems it reaches.";
            if (!s_canEdit) d += "\nOnly a player with their own bed near this home totem can change it.";
            return d;
        }

        // ---- Static adornment -----------------------------------------------

        // A flat shade behind the rest of a rect's content.
        private static RectTransform Shade(RectTransform parent, Color color)
        {
            var rt = NewRect("Shade", parent);
            // The shade is the first child, so it is drawn under everything else in the rect.
            rt.SetAsFirstSibling();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // It is inset 1 px at the top and the bottom, so the rules between rows stay visible.
            rt.offsetMin = new Vector2(0f, 1f);
            rt.offsetMax = new Vector2(0f, -1f);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return rt;
        }

        // ---- Rows -----------------------------------------------------------

        // A row, copied whole from the recipe list: its own background image and
        // its own name child, which we fill and position afterwards.
        private static GameObject NewElement(InventoryGui ig, RectTransform parent, float y)
        {
            var go = UnityEngine.Object.Instantiate(ig.m_recipeElementPrefab, parent, false);
            go.name = "Row";
            go.SetActive(true);
            StripLocalize(go);
            StripTooltips(go);

            // A recipe's parts that a track row has no use for.
            foreach (string n in new[] { "icon", "Durability", "QualityLevel", "selected" })
            {
                var x = go.transform.Find(n);
                if (x != null) x.gameObject.SetActive(false);
            }
            Stretch((RectTransform)go.transform, y, s_rowH);
            return go;
        }

        // Pointer hover moves the menu's cursor onto the row.
        private static void AddHover(GameObject go, int col, int index)
        {
            var h = go.AddComponent<RowHover>();
            h.Col = col;
            h.Index = index;
        }

        private static void StripTooltips(GameObject go)
        {
            foreach (var t in go.GetComponentsInChildren<UITooltip>(true)) UnityEngine.Object.DestroyImmediate(t);
        }

        // The recipe row's own highlight bar, copied as the cursor of a setting row.
        private static GameObject Bar(Kit k, RectTransform parent)
        {
            if (k.Bar == null) return null;
            var rt = NewRect("Cursor", parent);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = k.Bar.sprite;
            img.type = k.Bar.type;
            img.color = k.Bar.color;
            img.material = k.Bar.material;
            img.raycastTarget = false;
            rt.gameObject.SetActive(false);
            return rt.gameObject;
        }
        // A picture in its own slot background.
        private static void Icon(RectTransform parent, float x, Sprite sprite, bool unseen = false)
        {
            var slot = NewRect("Slot", parent);
            slot.anchorMin = slot.anchorMax = new Vector2(0f, 0.5f);
            slot.pivot = new Vector2(0f, 0.5f);
            slot.anchoredPosition = new Vector2(x, 0f);
            slot.sizeDelta = new Vector2(IconSize, IconSize);
            if (s_slotFrame != null)
            {
                var body = slot.gameObject.AddComponent<Image>();
                body.sprite = s_slotFrame.sprite;
                body.type = s_slotFrame.type;
                body.pixelsPerUnitMultiplier = s_slotFrame.pixelsPerUnitMultiplier;
                body.color = SlotShade;
                body.raycastTarget = false;
            }
            if (sprite == null) return;
            var rt = NewRect("Icon", slot);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(IconSize - 6f, IconSize - 6f);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // Drawn black, the way the inventory draws an item you have never
            // carried.
            if (unseen) img.color = Color.black;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        // A horizontal rule: a 2px dark line over a 1px lighter one.
        private static void HRule(RectTransform parent, float left, float right, float top)
        {
            Line(parent, left, right, top, 2f, RuleDark);
            Line(parent, left, right, top + 2f, 1f, RuleLight);
        }

        private static void Line(RectTransform parent, float left, float right, float top, float h, Color c)
        {
            var rt = NewRect("Rule", parent);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(left, -top - h);
            rt.offsetMax = new Vector2(-right, -top);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
        }

        // A vertical rule, the same pair turned: a 2px dark line with a 1px
        // lighter one to its right.
        private static void VRule(RectTransform parent, float x, float top, float h)
        {
            var rt = NewRect("Rule", parent);
            Place(rt, x - 1f, x + 1f, top, h);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = RuleDark;
            img.raycastTarget = false;
            var rt2 = NewRect("Rule", parent);
            Place(rt2, x + 1f, x + 2f, top, h);
            var img2 = rt2.gameObject.AddComponent<Image>();
            img2.color = RuleLight;
            img2.raycastTarget = false;
        }

        // ---- Text -----------------------------------------------------------

        // A new text copied from one of the inventory's, so it carries the game's
        // own font, size and colour rather than a fallback.
        private static TMP_Text Label(TMP_Text template, Transform parent, string text, TextAlignmentOptions align)
        {
            var go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            go.name = "Label";
            go.SetActive(true);
            StripLocalize(go);
            foreach (var a in go.GetComponents<MonoBehaviour>())
                if (a is ContentSizeFitter || a is LayoutElement) UnityEngine.Object.DestroyImmediate(a);
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
            {
                t.text = text;
                t.alignment = align;
            }
            return go.GetComponent<TMP_Text>();
        }

        // One line, cut with an ellipsis where it runs long.
        private static void NoWrap(TMP_Text t)
        {
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
        }

        // ---- Layout ---------------------------------------------------------

        // The panel's backing: the crafting panel's largest image, preferring
        // its background, greyed and dimmed.
        private static void Background(InventoryGui ig, Image img)
        {
            Image src = null;
            float best = 0f;
            if (ig.m_crafting != null)
                foreach (var i in ig.m_crafting.GetComponentsInChildren<Image>(true))
                {
                    if (i == null || i.sprite == null) continue;
                    var r = i.rectTransform.rect;
                    // The image named "bkg" counts four times its area, so it wins unless another
                    // image is more than four times as large.
                    float score = r.width * r.height * (i.name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0 ? 4f : 1f);
                    if (score > best) { best = score; src = i; }
                }
            if (src != null)
            {
                var grey = Textures.GreySprite(src.sprite, PanelLift);
                // If the sprite cannot be greyed, the original is used with its own colour.
                img.sprite = grey != null ? grey : src.sprite;
                img.type = src.type;
                img.fillCenter = src.fillCenter;
                img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                // The even dim over the greyed sprite: no hue of its own.
                img.color = grey != null ? new Color(PanelShade, PanelShade, PanelShade, src.color.a) : src.color;
            }
            else
                img.color = new Color(0.12f, 0.1f, 0.08f, 0.95f);
            // The material is cleared, so the panel uses the default UI material.
            img.material = null;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        // A fixed-size rect at a top-left position, in panel pixels.
        private static void Place(RectTransform rt, float x0, float x1, float top, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x0, -top);
            rt.sizeDelta = new Vector2(x1 - x0, h);
        }

        // A height-fixed row that spans its parent's width, pinned to its top.
        private static void Stretch(RectTransform rt, float top, float h)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0f, h);
            rt.anchoredPosition = new Vector2(0f, -top);
        }

        // Stretches a rect over its parent, inset on the left and the right.
        private static void Fill(RectTransform rt, float left, float right)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0f, 0.5f);
            rt.offsetMin = new Vector2(left, 0f);
            rt.offsetMax = new Vector2(-right, 0f);
        }

        // The localisation components would overwrite what we wrote whenever the
        // language changes: Valheim's own Localize and valheim_plus's
        // PlatformSpecificLocalization.
        private static void StripLocalize(GameObject go)
        {
            foreach (var a in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (a == null) continue;
                string n = a.GetType().Name;
                // The types are matched by name, so no reference to their assemblies is needed.
                if (n == "Localize" || n == "PlatformSpecificLocalization") UnityEngine.Object.DestroyImmediate(a);
            }
        }

        private static string BiomeName(Heightmap.Biome b)
        {
            string key = "$biome_" + b.ToString().ToLowerInvariant();
            return Localization.instance == null ? b.ToString() : Localization.instance.Localize(key);
        }

        // The hostile home biomes in their own words: "Plains, Black Forest and
        // Mistlands" rather than the config's "Plains,BlackForest,Mistlands".
        private static string BiomeNames(string raw)
        {
            var names = new List<string>();
            foreach (var part in (raw ?? "").Split(','))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                // Names that are not biomes are skipped without an error.
                try { names.Add(BiomeName((Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), p, true))); }
                catch (Exception) { }
            }
            // No names give an empty string and one name is used alone. Two or more are joined
            // with commas and a final "and".
            if (names.Count <= 1) return names.Count == 1 ? names[0] : "";
            return string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        // The glyph for a bound key, a little larger than the text around it.
        private static string Glyph(string button, string fallback)
        {
            string s = Localization.instance != null ? Localization.instance.GetBoundKeyString(button, true) : null;
            // Only a sprite glyph is used. Plain key text falls back to the given label.
            return string.IsNullOrEmpty(s) || s.IndexOf("<sprite", StringComparison.Ordinal) < 0 ? fallback : "<size=130%>" + s + "</size>";
        }

        // ---- Cursor ---------------------------------------------------------

        private static Row Cursor()
        {
            var l = s_cols[s_col];
            int i = s_idx[s_col];
            // An index out of range gives no cursor. This happens with an empty column.
            return i >= 0 && i < l.Count ? l[i] : null;
        }

        private static void Move(int d)
        {
            var l = s_cols[s_col];
            if (l.Count == 0) return;
            // The cursor stops at either end of the column instead of wrapping round.
            s_idx[s_col] = Mathf.Clamp(s_idx[s_col] + d, 0, l.Count - 1);
            EnsureVisible(Cursor());
        }

        private static void SetColumn(int col)
        {
            // An empty column is never switched to, so the cursor always has a row to land on.
            if (s_cols[col].Count == 0) return;
            s_col = col;
            EnsureVisible(Cursor());
        }

        // Pointer focus; while the pad is active it keeps its own.
        internal static void Hover(int c, int i)
        {
            // Hover is ignored while the pad is active, so the mouse pointer resting over the menu
            // does not pull the pad's cursor away.
            if (s_root == null || ZInput.IsGamepadActive() || i < 0 || i >= s_cols[c].Count) return;
            s_col = c;
            s_idx[c] = i;
        }

        private static void OnClick(int col, int index, bool night = false)
        {
            s_col = col;
            s_idx[col] = index;
            Activate(night);
            ReleaseSelection();
        }

        private static void Activate(bool night = false)
        {
            var r = Cursor();
            if (r == null) return;
            if (r.InList)
            {
                // Anyone may look at the music; only an editor may change it.
                if (!s_canEdit || (night && !DayNight)) { RefreshValues(); return; }
                // The side the preview follows, set before the change.
                Plugin.Instance.PreviewSide = night ? 1 : 0;
                var click = night ? r.ClickNight : r.Click;
                if (click != null) click();
                RefreshValues();
                return;
            }
            // A setting is no day's and no night's: X does nothing on it.
            if (night || r.Locked) return;
            if (r.Drop != null)
            {
                // The dropdown opens on the next frame, after the press that
                // chose it.
                s_showNext = r.Drop;
                s_showFrame = Time.frameCount;
                return;
            }
            if (r.Click != null) r.Click();
            else if (r.Tog != null) r.Tog.isOn = !r.Tog.isOn;
            RefreshValues();
        }

        private static void EnsureVisible(Row r)
        {
            if (r == null || !r.InList || s_content == null) return;
            // The scroll goes up to the row's Top, which for a group's first track is its header.
            // It goes down only far enough to show the row's bottom edge.
            if (r.Top < s_scroll) s_scroll = r.Top;
            else if (r.Y + s_rowH > s_scroll + s_viewH) s_scroll = r.Y + s_rowH - s_viewH;
            ApplyScroll();
        }

        private static void ScrollBy(float dy)
        {
            if (s_content == null) return;
            s_scroll += dy;
            ApplyScroll();
        }

        private static void ApplyScroll()
        {
            // The scroll is clamped to [0, content - view]. A list shorter than its view never
            // scrolls, because the upper bound then falls to 0.
            s_scroll = Mathf.Clamp(s_scroll, 0f, Mathf.Max(0f, s_contentH - s_viewH));
            // The content is pivoted at its top, so a positive y pushes it up by the scrolled
            // distance.
            s_content.anchoredPosition = new Vector2(0f, s_scroll);
        }

        // ---- Display --------------------------------------------------------

        private static void RefreshValues()
        {
            // Night colours only where the totem plays day and night.
            bool night = DayNight;
            foreach (var col in s_cols)
                foreach (var r in col)
                {
                    if (r.Refresh != null) r.Refresh();
                    bool chosen = r.Chosen != null && r.Chosen();
                    bool chosenNight = night && r.ChosenNight != null && r.ChosenNight();
                    r.Name.color = chosen ? ChosenColor : chosenNight ? NightColor : r.BaseColor;
                }
            // Forcing the key to -1 makes the next RefreshCursor redraw the cursor, the
            // description and the hints even when the indices have not moved.
            s_viewKey = -1;     // the content may have changed shape: re-evaluate
        }

        private static int s_viewKey = -1;

        private static void RefreshCursor(bool pad)
        {
            // The cursor key packs the input mode in bit 0, the column in bit 1, the left index in
            // bits 2-9 and the right index from bit 10 on. So a left index past 255 would spill
            // into the right's bits. Example: pad on, column 1, indices 3 and 7 give 1 | 2 | 12 |
            // 7168 = 7183.
            int key = (pad ? 1 : 0) | (s_col << 1) | (s_idx[0] << 2) | (s_idx[1] << 10);
            if (key == s_viewKey) return;
            s_viewKey = key;
            for (int c = 0; c < 2; c++)
                for (int i = 0; i < s_cols[c].Count; i++)
                    if (s_cols[c][i].Cursor != null) s_cols[c][i].Cursor.SetActive(pad && c == s_col && i == s_idx[c]);

            var cur = Cursor();
            if (s_desc != null) s_desc.text = cur != null ? cur.Desc : "";

            if (s_hint == null) return;
            if (s_soundtrack)
            {
                s_hint.text = pad
                    ? Glyph("JoyButtonA", "A") + " Choose      " + Glyph("JoyButtonB", "B") + " Keep the current music"
                    : "Click to choose.   Esc keeps the current music.";
                return;
            }
            bool track = cur != null && cur.InList;
            // A player who cannot edit sees no action hint on a track or the volume, only Close
            // and Other side.
            string more = (track || (cur != null && cur.Step != null)) && !s_canEdit ? ""
                : cur != null && cur.Step != null ? Glyph("JoyDPadLeft", "Left") + " " + Glyph("JoyDPadRight", "Right") + " Volume      "
                : track && DayNight ? Glyph("JoyButtonA", "A") + " Day      " + Glyph("JoyButtonX", "X") + " Night      "
                : Glyph("JoyButtonA", "A") + " Change      ";
            s_hint.text = pad
                ? more + Glyph("JoyButtonB", "B") + " Close      "
                    + Glyph("JoyDPadLeft", "Left") + " " + Glyph("JoyDPadRight", "Right") + " Other side"
                : "Click to change.   Wheel to scroll.   E or Esc to close.";
        }

        // ---- Rows -----------------------------------------------------------

        private class Row
        {
            public GameObject Cursor;
            public TMP_Text Name;
            public Color BaseColor;
            public TMP_Dropdown Drop;
            public Toggle Tog, Night;
            public Action Click, ClickNight;
            public Action Refresh;
            public Func<bool> Chosen, ChosenNight;
            public string Desc;
            public bool InList, Locked;
            public Action<int> Step;
            public float Y, Top;    // the element's top; a group's heading too
        }

        private class Kit
        {
            public InventoryGui Ig;
            public TMP_Text Title, Head, Body, RowText;
            public Image Bar;
            public GameObject Toggle, Drop, Slider;
            public Vector2 ToggleSize, DropSize, SliderSize;
        }

        private static bool s_soundtrack;
        // Set when the volume was changed while the menu was open.
        private static bool s_volumeChanged;
        private static readonly Soundtrack[] Soundtracks = {
            Soundtrack.Vanilla, Soundtrack.Silent, Soundtrack.SilentNight,
            Soundtrack.SilentDay, Soundtrack.Dramatic, Soundtrack.Remixed };
    }
}
