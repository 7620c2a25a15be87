/*
 * Builds and runs a companion panel inside the game's inventory screen, copying the inventory's
 * own visuals so it matches them. Update is the entry point each frame. It builds the panel once
 * the inventory root exists, adds or removes its gamepad group, switches between the full panel
 * and the folded tab, and then lays out and refreshes whichever one is shown. Every widget lives
 * in a static field shared by the build, layout and refresh methods, and Remove destroys them and
 * sets them to null so a later Update builds them again. Tab drags track the tab as shares of the
 * root's size, and the position is written to a setting when the drag ends.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Birdheim
{
    // The companion's panel beside the inventory: name, portrait, what it is doing, its skill level, the rest bar,
    // the controls, a feeding slot and the cargo and gear grids. It can be folded into a small tab that is dragged anywhere.
    internal static class BirdPanel
    {
        /// <summary>
        /// The full panel. It stays null until Build succeeds, and Update treats it as the sign
        /// that the whole UI exists.
        /// </summary>
        static GameObject s_panel;
        static TMP_Text s_title;
        static TMP_Text s_state;
        static TMP_Text s_hint;
        /// <summary>
        /// Set only when Build finds the HUD's stamina bar, while s_restRoot is always created.
        /// </summary>
        static GuiBar s_rest;
        static GameObject s_restRoot;
        static Image s_portrait;
        static TMP_Text s_species;
        // Said in whole numbers, with a hover that says what the skill reads.
        static TMP_Text s_level;
        static Image s_levelIcon;
        static UITooltip s_levelTip;
        /// <summary>
        /// Unscaled time of the last hover-text refresh. The value -99 makes the one-second check
        /// in Refresh pass at once, so resetting it to -99 forces a refresh.
        /// </summary>
        static float s_levelTipAt = -99f;
        /// <summary>
        /// Size of the level icon and the space between it and the figure, in panel units, used
        /// when centring icon and text as one span.
        /// </summary>
        const float LevelIcon = 16f, LevelGap = 3f;
        // The icon and the number are centred together on this point of the panel.
        const float LevelMiddle = 68f;
        /// <summary>
        /// Prefab whose portrait is shown. It stays null until Portrait.Get returns a sprite, so
        /// Refresh keeps asking each frame until one arrives.
        /// </summary>
        static string s_portraitOf;
        // The food slot: what it eats, the cooldown disc, and the red flash when food is refused.
        static Image s_feedIcon;
        static TMP_Text s_feedText;
        static UITooltip s_feedTip;
        /// <summary>
        /// The food prefab whose icon is shown, so the icon is looked up again only when the
        /// species' first food changes.
        /// </summary>
        static string s_feedIconOf;
        static Image s_feedWait;
        static Image s_feedRefused;
        /// <summary>
        /// Unscaled time of the last refused feeding. The value -99 keeps both the red flash and
        /// the reason in the tooltip off at start.
        /// </summary>
        static float s_refusedAt = -99f;
        /// <summary>
        /// The reason for the last refusal, shown in the feed tooltip for four seconds after it
        /// happens.
        /// </summary>
        static string s_refusedWhy;
        /// <summary>
        /// Cached cooldown sprite, made by Disc on first use and destroyed in Remove.
        /// </summary>
        static Sprite s_disc;
        // What it carries: a two-slot grid with its weight.
        static InventoryGrid s_cargoGrid;
        static RectTransform s_cargoRoot;
        static TMP_Text s_cargoWeight;
        static Image s_cargoRefused;
        /// <summary>
        /// Unscaled time of the last refused cargo or gear move, which drives the fading red
        /// overlay in RefreshCargo.
        /// </summary>
        static float s_cargoRefusedAt = -99f;
        /// <summary>
        /// One cover object per cargo slot. Lock creates each one lazily and then reuses it.
        /// </summary>
        static readonly GameObject[] s_cargoLocks = new GameObject[Cargo.Width];
        // What it wears: a one-slot grid.
        static InventoryGrid s_gearGrid;
        static RectTransform s_gearRoot;
        static Image s_gearEmpty;
        /// <summary>
        /// Cover for the single gear slot, created lazily by Lock like the cargo covers.
        /// </summary>
        static GameObject s_gearLock;
        // The small icon the panel folds into.
        static GameObject s_tab;
        static Image s_tabPortrait;
        /// <summary>
        /// Prefab shown on the tab's portrait. It is set only once a sprite is found.
        /// </summary>
        static string s_tabOf;
        /// <summary>
        /// The inventory's root transform. All layout and drag math is measured against its rect.
        /// </summary>
        static RectTransform s_root;
        /// <summary>
        /// Handler on the full-size holder that parents both panel and tab. Gamepad adds it to, or
        /// removes it from, the inventory's group array.
        /// </summary>
        static UIGroupHandler s_group;
        static GameObject s_minimize;
        static GameObject s_panelFrame;
        static GameObject s_tabFrame;
        /// <summary>
        /// Unscaled panel size. Layout scales the panel as a whole, and Describe uses Height to
        /// report the bottom edge.
        /// </summary>
        const float Width = 570f, Height = 168f;
        /// <summary>
        /// Slots are drawn at this fraction of the player grid's size. For example, an element
        /// space of 64 gives 64 × 0.8125 = 52-unit slots.
        /// </summary>
        const float CargoScale = 0.8125f;
        const float RestWidth = 100f;
        /// <summary>
        /// True between TabDragBegin and TabDragEnd. While it is set, LayoutTab places the tab from
        /// the drag shares instead of the setting.
        /// </summary>
        static bool s_dragging;
        /// <summary>
        /// The tab's centre during a drag, as fractions of the root's width and height measured
        /// from its bottom left corner.
        /// </summary>
        static float s_dragShareX, s_dragShareY;
        /// <summary>
        /// Offset from the pointer to the tab's centre, taken when the drag starts.
        /// </summary>
        static Vector2 s_dragGrab;
        /// <summary>
        /// Frame in which the last drag ended. TabClick ignores a click that arrives in that same
        /// frame.
        /// </summary>
        static int s_dragEndFrame = -1;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so CraftingBottom does not allocate an array on every
        /// call.
        /// </summary>
        static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>
        /// Runs every frame. It hides both panel and tab when there is no inventory, no local
        /// player, no bird, or when the inventory is closed.
        /// </summary>
        public static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            bool wanted = gui != null && player != null && Bond.HasBird(player);
            // Group membership follows only whether a bird exists and the panel was built, not
            // whether the inventory is visible. It is synced before the visibility check.
            if (gui != null) Gamepad(gui, wanted && s_panel != null);
            if (!wanted || !InventoryGui.IsVisible())
            {
                if (s_panel != null && s_panel.activeSelf) s_panel.SetActive(false);
                if (s_tab != null && s_tab.activeSelf) s_tab.SetActive(false);
                return;
            }
            // Build leaves s_panel null when the inventory's Info panel is missing, so the second
            // check stops this frame and Build is tried again on the next one.
            if (s_panel == null) Build(gui);
            if (s_panel == null) return;

            // The tab can take the panel's place only if it was built; without it the panel stays
            // open even when the minimised setting is on.
            bool small = Settings.PanelMinimized.Value && s_tab != null;
            // Each SetActive call happens only on a change, so nothing is toggled every frame.
            if (s_panel.activeSelf == small) s_panel.SetActive(!small);
            if (s_tab != null && s_tab.activeSelf != small) s_tab.SetActive(small);
            // The gamepad lands on whichever of the two is up, and only that one's frame is ever shown.
            if (s_group != null)
            {
                s_group.m_defaultElement = small ? s_tab : s_minimize;
                s_group.m_enableWhenActiveAndGamepad = small ? s_tabFrame : s_panelFrame;
                GameObject other = small ? s_panelFrame : s_tabFrame;
                if (other != null && other.activeSelf) other.SetActive(false);
            }
            // Once folded, only the tab is placed and refreshed, and the panel's own refresh is
            // skipped.
            if (small) { LayoutTab(); RefreshTab(player); return; }

            Layout();
            Refresh(player);
        }

        /// <summary>
        /// Places and scales the panel every frame, either against the saved tab place or below the
        /// crafting column.
        /// </summary>
        static void Layout()
        {
            float w = s_root.rect.width, h = s_root.rect.height;
            // Nothing to put it against before the inventory has been laid out once.
            if (w <= 0 || h <= 0) return;

            float above, scale; Vector2 pos;
            float sx, sy;
            // When the saved place gives usable shares, the panel opens next to where the tab
            // sits; otherwise it uses the default spot below crafting.
            if (PanelPlace.ReadShares(Settings.PanelTabPlace.Value, out sx, out sy))
            {
                // The panel opens where the tab was put.
                float x, tabY; PanelPlace.TabAt(w, h, sx, sy, out x, out tabY);
                float panelX; PanelPlace.PanelAt(w, h, x, tabY, out panelX, out above, out scale);
                // Anchor and pivot are the root's top right, so x is an offset from the right
                // edge. For example, w 1920, panelX 1000 and scale 0.8 give 1000 + 456 − 1920 =
                // −464.
                pos = new Vector2(panelX + Width * scale - w, -above);
            }
            else
            {
                // Below the crafting column as the game laid it out for this screen.
                PanelPlace.Fit(h, CraftingBottom(s_root), out above, out scale);
                // The default spot is 40 units in from the right edge and "above" units down from
                // the top.
                pos = new Vector2(-40f, -above);
            }
            RectTransform rect = (RectTransform)s_panel.transform;
            // Position and scale are written only when they differ, so the layout is not dirtied
            // every frame.
            if (rect.anchoredPosition != pos) rect.anchoredPosition = pos;
            if (!Mathf.Approximately(rect.localScale.x, scale)) rect.localScale = new Vector3(scale, scale, 1f);
        }

        static void LayoutTab()
        {
            float w = s_root.rect.width, h = s_root.rect.height;
            if (w <= 0 || h <= 0) return;

            // Half is half of the 64-unit tab. TabAt works with the tab's centre from the bottom
            // left, while the tab is anchored and pivoted at its top right.
            Vector2 pos; const float Half = 32f;
            // A move in progress is placed where it stands now rather than where the setting says.
            float sx = s_dragShareX, sy = s_dragShareY;
            if (!s_dragging && !PanelPlace.ReadShares(Settings.PanelTabPlace.Value, out sx, out sy))
            {
                pos = new Vector2(-40f, -PanelPlace.FitTab(h, CraftingBottom(s_root)));
            }
            else
            {
                float x, tabY; PanelPlace.TabAt(w, h, sx, sy, out x, out tabY);
                // Turns a centre measured from the bottom left into a top-right offset. For
                // example, root 1920×1080 and centre (300, 500) give (332 − 1920, 532 − 1080) =
                // (−1588, −548).
                pos = new Vector2(x + Half - w, tabY + Half - h);
            }
            RectTransform rect = (RectTransform)s_tab.transform;
            if (rect.anchoredPosition != pos) rect.anchoredPosition = pos;
        }

        // Where a pointer-event position falls inside the root, measured from its bottom left corner.
        static bool Pointer(PointerEventData data, out Vector2 point)
        {
            point = Vector2.zero;
            Vector2 local;
            if (s_root == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(s_root, data.position,
                    data.pressEventCamera, out local)) return false;
            // ScreenPointToLocalPointInRectangle gives coordinates about the pivot. Subtracting
            // rect.min moves the origin to the bottom left corner, which is the frame TabAt and
            // the shares use.
            point = local - s_root.rect.min;
            return true;
        }

        /// <summary>
        /// Starts a tab drag and records where the tab's centre is relative to the pointer.
        /// </summary>
        internal static void TabDragBegin(PointerEventData data)
        {
            Vector2 pointer;
            if (s_tab == null || !Pointer(data, out pointer)) return;

            // The grab is kept, so the start of the move does not shift the icon under the pointer.
            RectTransform rect = (RectTransform)s_tab.transform;
            const float Half = 32f;
            // The inverse of LayoutTab: turns the top-right anchored position back into the centre
            // measured from the root's bottom left.
            Vector2 centre = new Vector2(rect.anchoredPosition.x - Half + s_root.rect.width,
                rect.anchoredPosition.y - Half + s_root.rect.height);
            s_dragGrab = centre - pointer;
            // The drag starts from the tab's current shares, so LayoutTab leaves the tab in place
            // until the pointer moves.
            s_dragShareX = centre.x / s_root.rect.width;
            s_dragShareY = centre.y / s_root.rect.height;
            s_dragging = true;
            // The press stops being a click, so the release does not open the panel.
            data.eligibleForClick = false;
            UITooltip.HideTooltip();
        }

        static void TabClick()
        {
            // A click that was really the end of a drag.
            if (s_dragging || Time.frameCount == s_dragEndFrame) return;
            // Unfolds the panel by changing the setting. Update swaps tab and panel on its next
            // run.
            Minimize(false);
        }

        internal static void TabDrag(PointerEventData data)
        {
            Vector2 pointer;
            if (!s_dragging || !Pointer(data, out pointer)) return;

            // Pointer plus grab offset is where the centre should land.
            Vector2 centre = pointer + s_dragGrab;
            // TabAt is given the raw shares, and the position it returns is stored back as shares.
            // The tab therefore stays wherever TabAt places it, and LayoutTab uses these shares
            // because s_dragging is set.
            float x, y; PanelPlace.TabAt(s_root.rect.width, s_root.rect.height, centre.x / s_root.rect.width,
                centre.y / s_root.rect.height, out x, out y);
            s_dragShareX = x / s_root.rect.width;
            s_dragShareY = y / s_root.rect.height;
            LayoutTab();
        }

        internal static void TabDragEnd()
        {
            if (!s_dragging) return;
            s_dragging = false;
            // Recorded so that a click produced by the same release is ignored in TabClick.
            s_dragEndFrame = Time.frameCount;
            // The shares are turned back into root units and saved. Layout and LayoutTab then read
            // the new place from the setting once dragging is off.
            Settings.PanelTabPlace.Value = PanelPlace.WriteShares(s_dragShareX * s_root.rect.width,
                s_dragShareY * s_root.rect.height, s_root.rect.width, s_root.rect.height);
            // Clears the selection so the tab is not left selected after the drag.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        // Where the crafting list ends, measured down from the top of the inventory root.
        static float CraftingBottom(RectTransform root)
        {
            RectTransform rect = root.Find("Crafting") as RectTransform;
            // 850 is returned when the root has no child named Crafting.
            if (rect == null) return 850f;
            rect.GetWorldCorners(s_corners);
            // Corner 0 of GetWorldCorners is the bottom left. Once converted into root space, its
            // distance below the root's top edge is the result.
            return root.rect.yMax - root.InverseTransformPoint(s_corners[0]).y;
        }

        // Sets the minimised flag and clears the selection, so the button just pressed is not left selected.
        internal static void Minimize(bool small)
        {
            UITooltip.HideTooltip();
            // Update reads this setting every frame, so the swap between panel and tab happens on
            // its next run.
            Settings.PanelMinimized.Value = small;
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
        }

        // While the panel is up, its group is one of the inventory's gamepad groups; otherwise it is taken out.
        static void Gamepad(InventoryGui gui, bool wanted)
        {
            if (s_group == null || gui.m_uiGroups == null) return;
            int at = Array.IndexOf(gui.m_uiGroups, s_group);
            // Nothing changes when membership already matches: wanted and present, or not wanted
            // and absent.
            if (wanted == at >= 0) return;

            if (wanted)
            {
                // A new array one longer, with the group appended at the end, so existing indices,
                // including m_activeGroup, stay valid.
                UIGroupHandler[] groups = new UIGroupHandler[gui.m_uiGroups.Length + 1];
                gui.m_uiGroups.CopyTo(groups, 0);
                groups[groups.Length - 1] = s_group;
                // At the same priority as the second of the inventory's groups.
                if (gui.m_uiGroups.Length > 1 && gui.m_uiGroups[1] != null) s_group.m_groupPriority = gui.m_uiGroups[1].m_groupPriority;
                gui.m_uiGroups = groups;
                // The group joins inactive.
                s_group.SetActive(false);
            }
            else
                Leave(gui);
        }

        // Takes the group back out of what the game navigates, keeping the active group where it was.
        static void Leave(InventoryGui gui)
        {
            if (s_group == null || gui == null || gui.m_uiGroups == null) return;
            int at = Array.IndexOf(gui.m_uiGroups, s_group);
            if (at < 0) return;

            // The active group is kept by reference, since its index changes.
            UIGroupHandler current = gui.m_activeGroup >= 0 && gui.m_activeGroup < gui.m_uiGroups.Length
                ? gui.m_uiGroups[gui.m_activeGroup] : null;

            var groups = new List<UIGroupHandler>(gui.m_uiGroups);
            groups.RemoveAt(at);
            gui.m_uiGroups = groups.ToArray();
            s_group.SetActive(false);
            // If the removed group was active, or the active index was out of range, group 1 is
            // made active. Otherwise the old active group's new index is found: groups [A, B,
            // ours, C] with C active at 3 become [A, B, C] with index 2.
            if (current == s_group || current == null) gui.SetActiveGroup(1, false);
            else gui.m_activeGroup = Array.IndexOf(gui.m_uiGroups, current);
        }

        /// <summary>
        /// Shows the species portrait on the tab. When the companion is absent or has no kind, it
        /// uses the species from Bond.
        /// </summary>
        static void RefreshTab(Player player)
        {
            Companion companion = Companion.Local;
            Species species = companion != null && companion.Kind != null ? companion.Kind : Bond.SpeciesOf(player);
            // s_tabOf is set only after a sprite is found, so a missing portrait is looked up
            // again each frame.
            if (s_tabOf == species.Prefab) return;
            Sprite sprite = Portrait.Get(species.Prefab);
            if (sprite != null) { s_tabPortrait.sprite = sprite; s_tabOf = species.Prefab; }
        }

        // What this panel is standing on, for diagnostics.
        internal static string Describe()
        {
            if (s_panel == null) return "no panel (open the inventory once)";
            RectTransform plate = (RectTransform)s_panel.transform;
            InventoryGui gui = InventoryGui.instance;
            int at = gui != null && gui.m_uiGroups != null ? Array.IndexOf(gui.m_uiGroups, s_group) : -1;
            string selected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
                ? EventSystem.current.currentSelectedGameObject.name : "none";
            // Panel top is the negated y offset, and bottom adds the scaled height. For example,
            // top 870 at scale 0.8 gives a bottom of 870 + 134.4 ≈ 1004.
            return string.Format("canvas {0:0} x {1:0}, crafting ends {2:0}, panel top {3:0} scale {4:0.00} bottom {5:0}, "
                    + "minimized {6}, panel shown {7}, tab shown {8}, ",
                    s_root.rect.width, s_root.rect.height, CraftingBottom(s_root), -plate.anchoredPosition.y,
                    plate.localScale.x, -plate.anchoredPosition.y + Height * plate.localScale.x,
                    Settings.PanelMinimized.Value, s_panel.activeSelf, s_tab != null && s_tab.activeSelf)
                + string.Format("gamepad stop {0} of {1} (active {2}, ours active {3}), selected {4}, tab place [{5}]",
                    at, gui != null && gui.m_uiGroups != null ? gui.m_uiGroups.Length : 0,
                    gui != null ? gui.m_activeGroup : -1, s_group != null && s_group.IsActive, selected,
                    Settings.PanelTabPlace.Value);
        }

        /// <summary>
        /// Fills every live part of the full panel on each frame it is shown. Feeding, cargo and
        /// gear are refreshed before the hint's early returns.
        /// </summary>
        static void Refresh(Player player)
        {
            Companion bird = Companion.Local;
            string name = Bond.Name(player);

            s_title.text = name;
            Species species = bird != null && bird.Kind != null ? bird.Kind : Bond.SpeciesOf(player);
            s_species.text = Loc.L(species.Label);
            if (s_portraitOf != species.Prefab)
            {
                Sprite face = Portrait.Get(species.Prefab);
                if (face != null) { s_portrait.sprite = face; s_portraitOf = species.Prefab; }
            }
            // The skill level is floored to a whole number, so 37.9 shows as "37 / 100".
            string now = string.Format("{0} / 100", Mathf.FloorToInt(player.GetSkillLevel(Birdsight.Type)));
            // Positions are recomputed only when the figure's text changes.
            if (s_level.text != now)
            {
                s_level.text = now;
                // Icon and number are centred together on the portrait's column.
                float span = LevelIcon + LevelGap + s_level.GetPreferredValues(now).x;
                // For example, with a preferred text width of 50, span is 16 + 3 + 50 = 69, the
                // icon starts at 68 − 34.5 = 33.5 and the text at 52.5.
                float at = LevelMiddle - span / 2f;
                s_levelIcon.rectTransform.anchoredPosition = new Vector2(at, -147f);
                s_level.rectTransform.anchoredPosition = new Vector2(at + LevelIcon + LevelGap, -145f);
                // The hover area follows the figure's width.
                if (s_levelTip != null)
                {
                    RectTransform zone = (RectTransform)s_levelTip.transform;
                    zone.anchoredPosition = new Vector2(at - 2f, -145f);
                    // The hover zone pads the span by 2 units on each side.
                    zone.sizeDelta = new Vector2(span + 4f, 20f);
                }
                // Resetting the time makes the block below refresh the hover text at once, with
                // the new figure.
                s_levelTipAt = -99f;
            }
            // The hover text is refreshed at most once a second.
            if (s_levelTip != null && Time.unscaledTime - s_levelTipAt > 1f)
            {
                s_levelTipAt = Time.unscaledTime;
                s_levelTip.Set("", Birdsight.Tooltip(player), null, default(Vector2));
            }

            s_state.text = Doing(bird, name);
            // The rest bar is hidden while rested and updated only while the bird recovers.
            bool rested = Bond.Rested(player);
            if (s_restRoot.activeSelf == rested) s_restRoot.SetActive(!rested);
            if (!rested && s_rest != null) s_rest.SetValue(Bond.StrengthFraction(player));

            // The fly key is shown in a highlight colour inside the fly hint. The hold and
            // double-press hints name the plain key.
            string key = string.Format("<color=#ffcc55>{0}</color>", Settings.FlyKey.Value);
            string hold = Loc.L("birdpanel.hold_call", Settings.FlyKey.Value);
            string twice = Loc.L("birdpanel.double_shoulder", Settings.FlyKey.Value);
            RefreshFeed(player, bird, species, name);
            RefreshCargo(player);
            RefreshGear(player);

            // No hint is shown while flying or indoors.
            if (BirdFlight.Active || player.InInterior())
            {
                s_hint.text = "";
                return;
            }
            // CannotStart returns null when flight can start now, and then the full hint with the
            // fly key is shown.
            if (BirdFlight.CannotStart(player) == null)
            {
                s_hint.text = Loc.L("birdpanel.fly", key) + "   " + hold + "   " + twice;
                return;
            }
            if (Bond.Tired(player))
            {
                // The wait is rounded up to whole seconds, so 4.2 shows as 5.
                s_hint.text = Loc.L("birdpanel.tired_s", Mathf.CeilToInt(Bond.TimeToFly(player))) + "   " + hold + "   " + twice;
                return;
            }
            // In any other blocked case, only the call and shoulder hints are shown, naming the
            // bird.
            s_hint.text = Loc.L("birdpanel.hold_call_bird", Settings.FlyKey.Value, name) + "   " + twice;
        }

        // What the bird is doing just now.
        static string Doing(Companion bird, string name)
        {
            Player player = Player.m_localPlayer;
            // Checks run in priority order and the first match wins. Indoors overrides everything,
            // and a mob goal overrides coming to the shoulder.
            if (player.InInterior()) return Loc.L("birdpanel.waiting_for_you_outside");
            Vector3 left;
            // With no companion present and a saved stay position, the line gives the rounded
            // distance to it, so 12.6 shows as 13.
            if (bird == null && Bond.StayingAt(player, out left))
                return Loc.L("birdpanel.staying_where_you_left_it_m",
                    Mathf.RoundToInt(Vector3.Distance(left, player.transform.position)));
            if (bird == null) return Loc.L("birdpanel.is_on_its_way_to_you", name);
            if (bird.GoingHome) return Loc.L("birdpanel.flying_into_the_bird_house");
            if (bird.Staying && bird.State == Companion.Mode.Perched) return Loc.L("birdpanel.staying_here");
            if (bird.State == Companion.Mode.Shoulder) return Loc.L("birdpanel.on_your_shoulder");
            if (bird.CurrentGoal == Companion.Goal.Mob) return Loc.L("birdpanel.mobbing_a_threat_circling_over_it");
            // Circling or comfort toward the shoulder reads as "circling until it can settle" only
            // when the goal is Circle.
            if (bird.WantsShoulder && (bird.State == Companion.Mode.Circling || bird.State == Companion.Mode.Comfort))
                return bird.CurrentGoal == Companion.Goal.Circle
                    ? Loc.L("birdpanel.circling_you_until_it_can_settle")
                    : Loc.L("birdpanel.coming_to_your_shoulder");

            // Remaining states are named directly. Every other state reads as circling, flying
            // back or following, depending on the goal.
            switch (bird.State)
            {
                case Companion.Mode.Controlled: return Loc.L("birdpanel.carrying_your_mind");
                case Companion.Mode.ControlledPerched: return Loc.L("birdpanel.carrying_your_mind_perched");
                case Companion.Mode.Perched: return Sitting(bird.Target);
                case Companion.Mode.Landing: return Loc.L("birdpanel.landing_near_you");
                default:
                    return bird.CurrentGoal == Companion.Goal.Circle ? Loc.L("birdpanel.circling_above_you")
                        : bird.CurrentGoal == Companion.Goal.Return ? Loc.L("birdpanel.flying_back_to_you")
                        : Loc.L("birdpanel.following_you");
            }
        }

        // The line for a perch, where the piece it took is named the way the player knows it.
        static string Sitting(Perch perch)
        {
            switch (perch.Kind)
            {
                case "guide": return Loc.L("birdpanel.sitting_where_hugin_waits");
                case "tree": return Loc.L("birdpanel.sitting_in_a_tree");
                case "rock": return Loc.L("birdpanel.sitting_on_a_rock");
                case "ground": return Loc.L("birdpanel.pecking_about_on_the_ground");
                // "piece" drops out of the switch to name the built piece below; any unknown kind
                // gets the generic line.
                case "piece": break;
                default: return Loc.L("birdpanel.sitting_nearby");
            }
            // GetComponentInParent finds a Piece on the perch object or any of its ancestors.
            Piece piece = perch.On != null ? perch.On.GetComponentInParent<Piece>() : null;
            if (piece == null) return Loc.L("birdpanel.sitting_on_something_you_built");
            string what = Localization.instance.Localize(piece.m_name);
            // The game's localised piece name is passed through Loc.InSentence before it goes into
            // the line.
            return Loc.L("birdpanel.sitting_on_the", Loc.InSentence(what));
        }

        // Built the first time the inventory opens with a bird, out of the inventory's own pieces.
        static void Build(InventoryGui gui)
        {
            Transform root = gui.transform.Find("root");
            Transform info = root != null ? root.Find("Info") : null;
            // Without root/Info nothing is made and s_panel stays null, so Update tries again on a
            // later frame.
            if (info == null) return;
            s_root = (RectTransform)root;

            // A holder stretched over the whole root parents both the panel and the tab and
            // carries the gamepad group, so one group covers whichever of the two is up.
            GameObject holder = new GameObject("Birdheim_Bird", typeof(RectTransform));
            holder.transform.SetParent(root, false);
            RectTransform full = (RectTransform)holder.transform;
            full.anchorMin = Vector2.zero;
            full.anchorMax = Vector2.one;
            full.offsetMin = full.offsetMax = Vector2.zero;
            s_group = holder.AddComponent<UIGroupHandler>();
            s_group.SetActive(false);

            s_panel = new GameObject("Birdheim_Panel", typeof(RectTransform));
            s_panel.transform.SetParent(holder.transform, false);
            RectTransform rect = (RectTransform)s_panel.transform;
            Vector2 topRight = new Vector2(1f, 1f);
            // Anchor and pivot at top right match the offsets Layout computes from the root's
            // right edge.
            rect.pivot = topRight;
            rect.anchorMin = rect.anchorMax = topRight;
            rect.sizeDelta = new Vector2(Width, Height);
            // Layout replaces this first position on its first run after the root has a size.
            rect.anchoredPosition = new Vector2(-40f, -870f);

            // The copies are added in order (Darken, frame, Bkg), so later siblings draw on top of
            // earlier ones.
            Copy(info.Find("Darken"), s_panel.transform);
            Transform frame = Copy(info.Find("selected_frame"), s_panel.transform);
            s_panelFrame = frame != null ? frame.gameObject : null;
            if (s_panelFrame != null)
            {
                // Every graphic in the copied frame is made click-through so it never blocks the
                // slots beneath. Update decides when the frame shows.
                foreach (Graphic graphic in s_panelFrame.GetComponentsInChildren<Graphic>(true))
                    graphic.raycastTarget = false;
                s_panelFrame.SetActive(false);
            }
            Copy(info.Find("Bkg"), s_panel.transform);
            // The copied title text also serves as the template for every other text, so they all
            // share its font and material.
            s_title = Copy(info.Find("TitlePanel"), s_panel.transform).Find("charactername").GetComponent<TMP_Text>();
            s_title.enableAutoSizing = false;
            s_title.fontSize = 26f;
            TMP_Text template = s_title;

            Transform background = info.Find("Texts/Background");
            if (background != null)
                Place((RectTransform)Copy(background, s_panel.transform), new Vector2(0f, 1f), new Vector2(22f, -40f), new Vector2(92f, 92f));
            s_portrait = new GameObject("portrait", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_portrait.transform.SetParent(s_panel.transform, false);
            // The portrait sits 4 units inside the 92-unit backing: (22, −40) plus 4 is (26, −44),
            // and 92 − 8 is 84.
            Place((RectTransform)s_portrait.transform, new Vector2(0f, 1f), new Vector2(26f, -44f), new Vector2(84f, 84f));
            s_portrait.sprite = Icons.Feather();
            // A null owner makes Refresh look up the real portrait in place of the feather.
            s_portraitOf = null;
            s_portrait.preserveAspect = true;
            s_portrait.raycastTarget = false;

            s_state = Text(template, "state", new Vector2(124f, -40f), new Vector2(410f, 30f), 20f, Color.white);
            s_species = Text(template, "species", new Vector2(18f, -128f), new Vector2(RestWidth, 22f), 14f, new Color(1f, 0.718f, 0.36f));
            s_species.alignment = TextAlignmentOptions.Center;

            s_levelIcon = new GameObject("level_icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_levelIcon.transform.SetParent(s_panel.transform, false);
            // A first position only. Refresh recentres icon and figure whenever the figure
            // changes.
            Place((RectTransform)s_levelIcon.transform, new Vector2(0f, 1f), new Vector2(28f, -147f), new Vector2(LevelIcon, LevelIcon));
            s_levelIcon.sprite = Icons.Feather();
            s_levelIcon.preserveAspect = true;
            s_levelIcon.raycastTarget = false;
            s_level = Text(template, "level", new Vector2(47f, -145f), new Vector2(70f, 20f), 13f, new Color(0.85f, 0.85f, 0.85f));
            s_level.alignment = TextAlignmentOptions.CaplineLeft;
            // The empty text makes the first Refresh see a change and centre icon and figure.
            s_level.text = "";

            // A transparent image acts as the raycast target that carries the level tooltip.
            GameObject levelHover = new GameObject("level_hover", typeof(RectTransform), typeof(Image));
            levelHover.transform.SetParent(s_panel.transform, false);
            Place((RectTransform)levelHover.transform, new Vector2(0f, 1f), new Vector2(28f, -145f), new Vector2(80f, 20f));
            levelHover.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // The skills dialog's own tooltip, where there is one.
            UITooltip skillTip = gui.m_skillsDialog != null && gui.m_skillsDialog.m_elementPrefab != null
                ? gui.m_skillsDialog.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            // If the skills dialog has no tooltip prefab, the shared inventory tooltip is used.
            // With neither, the level gets no hover.
            GameObject tipPrefab = skillTip != null && skillTip.m_tooltipPrefab != null ? skillTip.m_tooltipPrefab : TooltipPrefab();
            if (tipPrefab != null)
            {
                s_levelTip = levelHover.AddComponent<UITooltip>();
                s_levelTip.m_tooltipPrefab = tipPrefab;
            }
            s_levelTipAt = -99f;

            s_hint = Text(template, "hint", new Vector2(124f, -74f), new Vector2(356f, 24f), 15f, new Color(0.85f, 0.85f, 0.85f));
            // The hint shrinks from 15 down to 11 points to fit, then cuts off with an ellipsis.
            s_hint.enableAutoSizing = true;
            s_hint.fontSizeMin = 11f;
            s_hint.fontSizeMax = 15f;
            s_hint.overflowMode = TextOverflowModes.Ellipsis;

            // The rest bar is a copy of the HUD's stamina bar.
            Transform stamina = Hud.instance != null ? Hud.instance.m_rootObject.transform.Find("staminapanel/Stamina") : null;
            s_restRoot = new GameObject("rest", typeof(RectTransform));
            s_restRoot.transform.SetParent(s_panel.transform, false);
            Place((RectTransform)s_restRoot.transform, new Vector2(0f, 1f), new Vector2(126f, -110f), new Vector2(RestWidth, 14f));
            if (stamina != null)
            {
                // The stamina bar is cloned and stretched over the rest area.
                GameObject bar = UnityEngine.Object.Instantiate(stamina.gameObject, s_restRoot.transform, false);
                bar.SetActive(true);
                RectTransform barRect = (RectTransform)bar.transform;
                barRect.anchorMin = Vector2.zero;
                barRect.anchorMax = Vector2.one;
                barRect.offsetMin = barRect.offsetMax = Vector2.zero;
                // The text and the slow bar are removed so only the fast fill remains.
                UnityEngine.Object.Destroy(bar.transform.Find("StaminaText")?.gameObject);
                UnityEngine.Object.Destroy(bar.transform.Find("stamina_slow")?.gameObject);
                s_rest = bar.transform.Find("stamina_fast").GetComponent<GuiBar>();
                s_rest.SetWidth(RestWidth);
                s_rest.SetColor(new Color(0.55f, 0.72f, 0.95f));
            }
            // Hidden until Refresh finds the bird not rested.
            s_restRoot.SetActive(false);

            // The food slot: drop food on it to feed the bird.
            GameObject feed = new GameObject("feed", typeof(RectTransform), typeof(Image), typeof(FeedSlot));
            feed.transform.SetParent(s_panel.transform, false);
            Place((RectTransform)feed.transform, new Vector2(0f, 1f), new Vector2(488f, -96f), new Vector2(58f, 58f));
            Image back = feed.GetComponent<Image>();
            // The slot copies the inventory slot's sprite and colours, and its button takes the
            // same tint transitions.
            Image slot = SlotLook();
            if (slot != null)
            {
                back.sprite = slot.sprite;
                back.type = slot.type;
                back.color = slot.color;
                back.pixelsPerUnitMultiplier = slot.pixelsPerUnitMultiplier;
                Button look = slot.GetComponent<Button>();
                if (look != null)
                {
                    Button button = feed.AddComponent<Button>();
                    button.transition = look.transition;
                    button.colors = look.colors;
                    button.targetGraphic = back;
                    // Navigation is off, so gamepad movement never lands on the slot by itself.
                    button.navigation = new Navigation { mode = Navigation.Mode.None };
                }
            }
            else
                back.color = new Color(0f, 0f, 0f, 0.55f);
            // Must stay a raycast target so drops and hovers reach the slot.
            back.raycastTarget = true;

            s_feedIcon = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_feedIcon.transform.SetParent(feed.transform, false);
            Fill((RectTransform)s_feedIcon.transform, 8f);
            s_feedIcon.preserveAspect = true;
            s_feedIcon.raycastTarget = false;

            // A radial fill from the top, running counter-clockwise. RefreshFeed sets its
            // fillAmount to the share of cooldown left.
            s_feedWait = new GameObject("wait", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_feedWait.transform.SetParent(feed.transform, false);
            Fill((RectTransform)s_feedWait.transform, 5f);
            s_feedWait.sprite = Disc();
            s_feedWait.type = Image.Type.Filled;
            s_feedWait.fillMethod = Image.FillMethod.Radial360;
            s_feedWait.fillOrigin = (int)Image.Origin360.Top;
            s_feedWait.fillClockwise = false;
            s_feedWait.color = new Color(0.05f, 0.04f, 0.03f, 0.72f);
            s_feedWait.raycastTarget = false;

            // Starts fully transparent. RefreshFeed fades it in red after a refusal.
            s_feedRefused = new GameObject("refused", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_feedRefused.transform.SetParent(feed.transform, false);
            Fill((RectTransform)s_feedRefused.transform, 2f);
            if (slot != null)
            {
                s_feedRefused.sprite = slot.sprite;
                s_feedRefused.type = slot.type;
                s_feedRefused.pixelsPerUnitMultiplier = slot.pixelsPerUnitMultiplier;
            }
            s_feedRefused.color = new Color(0.85f, 0.12f, 0.08f, 0f);
            s_feedRefused.raycastTarget = false;

            // Created with zero size on the panel, then moved into the slot and stretched over it.
            s_feedText = Text(template, "time", Vector2.zero, Vector2.zero, 15f, Color.white);
            s_feedText.transform.SetParent(feed.transform, false);
            Fill((RectTransform)s_feedText.transform, 0f);
            s_feedText.alignment = TextAlignmentOptions.Center;
            s_feedTip = Tooltip(feed);
            s_feedIconOf = null;

            // Cargo and gear come after the title exists because their texts use s_title as
            // template. The tab is built last and receives the copied portrait backing.
            BuildCargo(gui);
            BuildGear(gui);
            BuildMinimize(holder.transform, background, info.Find("selected_frame"));
        }

        // The minimise button on the panel and the tab the panel folds into.
        static void BuildMinimize(Transform holder, Transform backing, Transform frame)
        {
            GameObject minimize = new GameObject("minimize", typeof(RectTransform), typeof(Image), typeof(Button));
            s_minimize = minimize;
            minimize.transform.SetParent(s_panel.transform, false);
            // A 22-unit button in the panel's top right, at x 540 of the 570-unit width.
            Place((RectTransform)minimize.transform, new Vector2(0f, 1f), new Vector2(540f, -32f), new Vector2(22f, 22f));
            // The button's own image is transparent and serves only as the hit area; the bar is
            // what shows.
            minimize.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            Image bar = new GameObject("bar", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            bar.transform.SetParent(minimize.transform, false);
            RectTransform barRect = (RectTransform)bar.transform;
            Vector2 middle = new Vector2(0.5f, 0.5f);
            barRect.pivot = middle;
            barRect.anchorMin = barRect.anchorMax = middle;
            barRect.anchoredPosition = Vector2.zero;
            barRect.sizeDelta = new Vector2(12f, 3f);
            bar.raycastTarget = false;
            Click(minimize, bar, new Color(0.85f, 0.85f, 0.85f), new Color(1f, 0.718f, 0.36f), () => Minimize(true));

            // The tab hangs from the holder rather than the panel, so it stays visible while the
            // panel is inactive.
            s_tab = new GameObject("Birdheim_PanelTab", typeof(RectTransform), typeof(Image), typeof(Button), typeof(TabDrag));
            s_tab.transform.SetParent(holder, false);
            RectTransform tabRect = (RectTransform)s_tab.transform;
            Vector2 topRight = new Vector2(1f, 1f);
            tabRect.pivot = topRight;
            tabRect.anchorMin = tabRect.anchorMax = topRight;
            tabRect.sizeDelta = new Vector2(64f, 64f);
            tabRect.anchoredPosition = new Vector2(-40f, -870f);
            s_tab.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            if (frame != null)
            {
                Transform tabFrame = Copy(frame, s_tab.transform);
                // A negative inset makes the frame reach 6 units past the tab on every side.
                Fill((RectTransform)tabFrame, -6f);
                foreach (Graphic graphic in tabFrame.GetComponentsInChildren<Graphic>(true))
                    graphic.raycastTarget = false;
                s_tabFrame = tabFrame.gameObject;
                s_tabFrame.SetActive(false);
            }

            Image plate = new GameObject("plate", typeof(RectTransform), typeof(Image), typeof(Outline)).GetComponent<Image>();
            plate.transform.SetParent(s_tab.transform, false);
            Fill((RectTransform)plate.transform, 0f);
            Image slot = SlotLook();
            if (slot != null)
            {
                plate.sprite = slot.sprite;
                plate.type = slot.type;
                plate.pixelsPerUnitMultiplier = slot.pixelsPerUnitMultiplier;
            }
            plate.color = new Color(0.16f, 0.12f, 0.09f, 0.96f);
            plate.raycastTarget = false;
            Outline outline = plate.GetComponent<Outline>();
            outline.effectColor = new Color(1f, 0.718f, 0.36f, 0.9f);
            // The outline is drawn 2 units right and 2 units down.
            outline.effectDistance = new Vector2(2f, -2f);

            if (backing != null)
            {
                Transform copy = Copy(backing, s_tab.transform);
                Fill((RectTransform)copy, 5f);
                Image image = copy.GetComponent<Image>();
                // A sliced sprite keeps its borders at a fixed size, so it is switched to Simple
                // to scale the whole image to the small tab.
                if (image != null && image.type == Image.Type.Sliced) image.type = Image.Type.Simple;
            }

            s_tabPortrait = new GameObject("portrait", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_tabPortrait.transform.SetParent(s_tab.transform, false);
            Fill((RectTransform)s_tabPortrait.transform, 7f);
            s_tabPortrait.sprite = Icons.Feather();
            s_tabPortrait.preserveAspect = true;
            s_tabPortrait.raycastTarget = false;
            s_tabOf = null;
            Click(s_tab, s_tabPortrait, new Color(0.8f, 0.8f, 0.8f), Color.white, TabClick);
            s_tab.SetActive(false);
        }

        /// <summary>
        /// Turns the Button on go into a colour-tint button on graphic and adds onClick as a
        /// listener.
        /// </summary>
        static void Click(GameObject go, Graphic graphic, Color normal, Color hover, UnityAction onClick)
        {
            // The graphic is set to white because ColorTint multiplies it by the block colours, so
            // each state then shows exactly its own colour.
            graphic.color = Color.white;
            Button button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.ColorTint;
            button.targetGraphic = graphic;
            button.colors = new ColorBlock
            {
                normalColor = normal,
                highlightedColor = hover,
                pressedColor = hover * 0.8f,
                selectedColor = hover,
                disabledColor = normal,
                colorMultiplier = 1f,
                fadeDuration = 0.1f
            };
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(onClick);
        }

        static void BuildGear(InventoryGui gui)
        {
            // Nothing is built without the player grid's element prefab, leaving s_gearGrid null
            // so RefreshGear does nothing.
            if (gui.m_playerGrid == null || gui.m_playerGrid.m_elementPrefab == null) return;

            const float Size = 52f;
            GameObject gear = new GameObject("gear", typeof(RectTransform));
            gear.transform.SetParent(s_panel.transform, false);
            s_gearRoot = (RectTransform)gear.transform;
            // The top left corner sits at y −154 + 52 = −102, so the 52-unit slot ends at −154,
            // level with the cargo.
            Place(s_gearRoot, new Vector2(0f, 1f), new Vector2(236f, -154f + Size), new Vector2(Size, Size));
            s_gearGrid = Grid(gui, gear.transform, 1);
            // Gear uses the same selection handler as cargo. Only the right-click action differs.
            s_gearGrid.m_onSelected = OnCargoSelected;
            s_gearGrid.m_onRightClick = OnGearRightClick;

            // What the empty slot reads as: the kind of gear it takes.
            s_gearEmpty = new GameObject("empty", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_gearEmpty.transform.SetParent(gear.transform, false);
            Fill((RectTransform)s_gearEmpty.transform, 9f);
            // Falls back to the feather when the item's icon cannot be found.
            s_gearEmpty.sprite = ItemIcon("ShieldBronzeBuckler") ?? Icons.Feather();
            s_gearEmpty.preserveAspect = true;
            s_gearEmpty.color = new Color(1f, 1f, 1f, 0.22f);
            s_gearEmpty.raycastTarget = false;
            // Hidden until RefreshGear decides it should show.
            gear.SetActive(false);
        }

        // An inventory grid of one row, built like the player's own but smaller.
        static InventoryGrid Grid(InventoryGui gui, Transform holder, int width)
        {
            GameObject go = new GameObject("grid", typeof(RectTransform));
            go.transform.SetParent(holder, false);
            RectTransform rect = (RectTransform)go.transform;
            Vector2 topLeft = new Vector2(0f, 1f);
            rect.pivot = topLeft;
            rect.anchorMin = rect.anchorMax = topLeft;
            rect.anchoredPosition = Vector2.zero;
            // The grid is sized in full player-grid units, then scaled down by CargoScale.
            rect.sizeDelta = new Vector2(gui.m_playerGrid.m_elementSpace * width, gui.m_playerGrid.m_elementSpace);
            rect.localScale = Vector3.one * CargoScale;

            GameObject rootObject = new GameObject("Root", typeof(RectTransform));
            rootObject.transform.SetParent(go.transform, false);
            RectTransform gridRoot = (RectTransform)rootObject.transform;
            gridRoot.anchorMin = new Vector2(0f, 1f);
            gridRoot.anchorMax = new Vector2(1f, 1f);
            gridRoot.pivot = new Vector2(0.5f, 1f);
            gridRoot.anchoredPosition = Vector2.zero;
            // The Root stretches across the grid's width and is one element tall.
            gridRoot.sizeDelta = new Vector2(0f, gui.m_playerGrid.m_elementSpace);

            UIGroupHandler group = go.AddComponent<UIGroupHandler>();
            // Each grid has its own group at low priority, created inactive.
            group.m_groupPriority = -100;
            group.SetActive(false);

            InventoryGrid grid = go.AddComponent<InventoryGrid>();
            // Element prefab, spacing and the drop check are taken from the player's grid so items
            // behave as they do there.
            grid.m_elementPrefab = gui.m_playerGrid.m_elementPrefab;
            grid.m_elementSpace = gui.m_playerGrid.m_elementSpace;
            grid.m_gridRoot = gridRoot;
            grid.m_uiGroup = group;
            grid.CanDropDragOntoItem = gui.CanDropDragOntoItem;
            return grid;
        }

        static void RefreshGear(Player player)
        {
            if (s_gearGrid == null) return;

            InventoryGui gui = InventoryGui.instance;
            Inventory inventory = Gear.Inventory;
            // Gear counts as enabled only when switched on with a start level of at most 100.
            bool enabled = Settings.GearEnabled.Value && Settings.GearFrom.Value <= 100;
            // The grid still shows while gear is disabled, as long as Gear.Piece is set.
            bool shown = inventory != null && (enabled || Gear.Piece != null);
            if (s_gearRoot.gameObject.activeSelf != shown) s_gearRoot.gameObject.SetActive(shown);
            if (!shown) return;

            s_gearGrid.UpdateInventory(inventory, null, gui != null ? gui.m_dragItem : null);
            // The empty-slot hint is moved above the grid's elements so it draws on top of them.
            s_gearEmpty.transform.SetAsLastSibling();
            bool empty = inventory.NrOfItems() == 0;
            // The slot is locked only when it is empty, so equipped gear always stays reachable.
            bool locked = empty && enabled && !Gear.Unlocked(player);
            if (s_gearEmpty.gameObject.activeSelf != (empty && !locked)) s_gearEmpty.gameObject.SetActive(empty && !locked);
            // The first element's equipped marker is lit whenever the slot holds something.
            if (s_gearGrid.m_elements.Count > 0) s_gearGrid.m_elements[0].m_equiped.enabled = !empty;
            // A level of −1 removes the cover; otherwise the cover shows the level at which gear
            // unlocks.
            Lock(ref s_gearLock, s_gearGrid, 0, locked ? Settings.GearFrom.Value : -1,
                Loc.L("common.can_wear_gear", Bond.Name(player)));
        }

        static void OnGearRightClick(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            if (item == null || player == null) return;

            string why = GearToBag(player, item);
            if (why == null)
            {
                // The move effect plays only when GearToBag reports success with null.
                InventoryGui.instance?.m_moveItemEffects.Create(InventoryGui.instance.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                return;
            }
            // An empty string means nothing moved and nothing is said. Any other text is shown and
            // triggers the cargo flash.
            if (why.Length > 0) CargoRefused(player, why);
        }

        internal static void GearFromBag(Player player, ItemDrop.ItemData item)
        {
            if (s_gearGrid == null || Gear.Inventory == null || player == null || item == null) return;
            // Puts the whole item into the gear slot at (0, 0). The move effect plays only when
            // DropItem reports success.
            if (s_gearGrid.DropItem(player.GetInventory(), item, 1, new Vector2i(0, 0)))
                InventoryGui.instance?.m_moveItemEffects.Create(InventoryGui.instance.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
        }

        // Null when the item was moved, empty when there was nothing to move, otherwise why it could not be.
        internal static string GearToBag(Player player, ItemDrop.ItemData item)
        {
            Inventory inventory = Gear.Inventory;
            // "" is also returned when the item is no longer in the gear inventory.
            if (player == null || inventory == null || item == null || !inventory.ContainsItem(item)) return "";
            if (Cargo.Frozen) return Loc.L("common.not_now");
            if (!Cargo.Near(player)) return Cargo.TooFar(player);

            // An unequipped clone is added to the player's bag first. The original is removed only
            // after that succeeds, so with a full bag the gear stays where it was.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_equipped = false;
            if (!player.GetInventory().AddItem(copy)) return Loc.L("common.no_room");
            inventory.RemoveItem(item);
            return null;
        }

        // What it carries on its back: a two-slot grid with its weight beside it.
        static void BuildCargo(InventoryGui gui)
        {
            // Nothing is built without the player grid's element prefab, so RefreshCargo does
            // nothing.
            if (gui.m_playerGrid == null || gui.m_playerGrid.m_elementPrefab == null) return;

            float slot = gui.m_playerGrid.m_elementSpace * CargoScale;
            const float Size = 52f;
            GameObject cargo = new GameObject("cargo", typeof(RectTransform));
            cargo.transform.SetParent(s_panel.transform, false);
            s_cargoRoot = (RectTransform)cargo.transform;
            // The root is one scaled slot plus 52 wide, with its right edge at x 480, just left of
            // the feed slot at 488. With 52-unit slots it is 104 wide and starts at 376.
            Place(s_cargoRoot, new Vector2(0f, 1f), new Vector2(480f - (slot + Size), -154f + Size), new Vector2(slot + Size, Size));

            s_cargoGrid = Grid(gui, cargo.transform, Cargo.Width);
            s_cargoGrid.m_onSelected = OnCargoSelected;
            s_cargoGrid.m_onRightClick = OnCargoRightClick;

            s_cargoRefused = new GameObject("refused", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            s_cargoRefused.transform.SetParent(cargo.transform, false);
            Fill((RectTransform)s_cargoRefused.transform, -2f);
            Image look = SlotLook();
            if (look != null)
            {
                s_cargoRefused.sprite = look.sprite;
                s_cargoRefused.type = look.type;
                s_cargoRefused.pixelsPerUnitMultiplier = look.pixelsPerUnitMultiplier;
            }
            s_cargoRefused.color = new Color(0.85f, 0.12f, 0.08f, 0f);
            s_cargoRefused.raycastTarget = false;

            s_cargoWeight = Text(s_title, "weight", Vector2.zero, Vector2.zero, 14f, new Color(1f, 0.848f, 0f));
            s_cargoWeight.transform.SetParent(cargo.transform, false);
            // The weight text sits outside the root, to its left, anchored from its bottom left.
            Place((RectTransform)s_cargoWeight.transform, new Vector2(0f, 0f), new Vector2(-44f, 26f), new Vector2(42f, 18f));
            s_cargoWeight.alignment = TextAlignmentOptions.Capline;

            // The inventory's own weight icon is copied when it exists; otherwise only the figure
            // is shown.
            Image weightIcon = gui.transform.Find("root/Player/Weight/weight_icon")?.GetComponent<Image>();
            if (weightIcon != null)
            {
                Image icon = new GameObject("weightIcon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                icon.transform.SetParent(cargo.transform, false);
                Place((RectTransform)icon.transform, new Vector2(0f, 0f), new Vector2(-32f, 46f), new Vector2(18f, 18f));
                icon.sprite = weightIcon.sprite;
                icon.color = weightIcon.color;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }
            // Hidden until RefreshCargo decides it should show.
            cargo.SetActive(false);
        }

        static void RefreshCargo(Player player)
        {
            if (s_cargoGrid == null) return;

            InventoryGui gui = InventoryGui.instance;
            Inventory inventory = Cargo.Inventory;
            int slots = Cargo.Slots(player);
            bool enabled = Settings.CargoEnabled.Value && Settings.CargoFrom.Value <= 100;
            // Shown when cargo is enabled or still holds items, so items are never hidden while
            // the feature is off.
            bool shown = inventory != null && (enabled || inventory.NrOfItems() > 0);
            if (s_cargoRoot.gameObject.activeSelf != shown) s_cargoRoot.gameObject.SetActive(shown);
            if (!shown) return;

            s_cargoGrid.UpdateInventory(inventory, null, gui != null ? gui.m_dragItem : null);
            // The skill level at which each of the two slots opens.
            int[] from = { Settings.CargoFrom.Value, Settings.CargoTwoSlotsFrom.Value };
            for (int i = 0; i < Cargo.Width && i < s_cargoGrid.m_elements.Count; i++)
            {
                bool filled = inventory.GetItemAt(i, 0) != null;
                // A slot counts as open when unlocked or already holding an item, so its contents
                // stay reachable.
                bool open = slots > i || filled;
                // A closed slot still shows, as a lock, when cargo is on and its start level is at
                // most 100; otherwise it is hidden.
                bool visible = open || Settings.CargoEnabled.Value && from[i] <= 100;
                GameObject element = s_cargoGrid.m_elements[i].gameObject;
                if (element.activeSelf != visible) element.SetActive(visible);
                string name = Bond.Name(player);
                Lock(ref s_cargoLocks[i], s_cargoGrid, i, visible && !open ? from[i] : -1,
                    i == 0 ? Loc.L("birdpanel.carries_one_thing", name) : Loc.L("common.carries_two_things", name));
            }

            // The weight is shown when any slot is open or anything is carried.
            bool weighs = slots > 0 || inventory.NrOfItems() > 0;
            if (s_cargoWeight.gameObject.activeSelf != weighs)
            {
                s_cargoWeight.gameObject.SetActive(weighs);
                s_cargoRoot.Find("weightIcon")?.gameObject.SetActive(weighs);
            }
            float weight = Cargo.Weight;
            float most = Cargo.MostWeight(player);
            s_cargoWeight.text = string.Format("{0:0.#}/{1:0.#}", weight, most);
            // A 0.001 tolerance stops float rounding from turning an exactly full load red.
            s_cargoWeight.color = weight > most + 0.001f ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.848f, 0f);

            float since = Time.unscaledTime - s_cargoRefusedAt;
            // The flash fades linearly over 1.2 s from alpha 0.55. For example, 0.6 s after a
            // refusal the alpha is 0.275.
            s_cargoRefused.color = new Color(0.85f, 0.12f, 0.08f, since < 1.2f ? 0.55f * (1f - since / 1.2f) : 0f);
        }

        // Covers a slot that opens at a skill level with that level, or takes the cover away when level is negative.
        static void Lock(ref GameObject cover, InventoryGrid grid, int i, int level, string opens)
        {
            // A negative level or a missing element hides any existing cover and stops.
            if (level < 0 || i >= grid.m_elements.Count)
            {
                if (cover != null && cover.activeSelf) cover.SetActive(false);
                return;
            }

            RectTransform element = (RectTransform)grid.m_elements[i].transform;
            if (cover == null)
            {
                // Created under the grid's root so it shares the elements' layout space.
                cover = new GameObject("locked" + i, typeof(RectTransform), typeof(Image));
                cover.transform.SetParent(grid.m_gridRoot, false);
                Image image = cover.GetComponent<Image>();
                Image look = SlotLook();
                if (look != null)
                {
                    image.sprite = look.sprite;
                    image.type = look.type;
                    image.pixelsPerUnitMultiplier = look.pixelsPerUnitMultiplier;
                }
                image.color = new Color(0.02f, 0.02f, 0.02f, 0.82f);
                // Raycast target is on, so the cover catches clicks aimed at the locked slot and
                // carries its tooltip.
                image.raycastTarget = true;
                TMP_Text text = Text(s_title, "level", Vector2.zero, Vector2.zero, 24f, new Color(0.62f, 0.55f, 0.42f));
                text.transform.SetParent(cover.transform, false);
                Fill((RectTransform)text.transform, 0f);
                text.alignment = TextAlignmentOptions.Center;
                Tooltip(cover);
            }
            // The element's rect is copied on every call, so the cover follows the slot if the
            // grid lays it out again.
            RectTransform rect = (RectTransform)cover.transform;
            rect.anchorMin = element.anchorMin;
            rect.anchorMax = element.anchorMax;
            rect.pivot = element.pivot;
            rect.anchoredPosition = element.anchoredPosition;
            rect.sizeDelta = element.sizeDelta;
            // Moved last so it draws above the grid's elements.
            cover.transform.SetAsLastSibling();
            cover.GetComponentInChildren<TMP_Text>(true).text = level.ToString();
            // The tooltip title names the skill and level, and its body says what the slot allows.
            cover.GetComponent<UITooltip>()?.Set(string.Format("{0} {1}", Loc.L(Birdsight.DisplayName), level), opens, null, default(Vector2));
            if (!cover.activeSelf) cover.SetActive(true);
        }

        /// <summary>
        /// Null before Build and after Remove.
        /// </summary>
        internal static InventoryGrid CargoGrid { get { return s_cargoGrid; } }

        internal static InventoryGrid GearGrid { get { return s_gearGrid; } }

        // The inventory's own selection, with the gamepad group left where it was.
        static void OnCargoSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            int group = gui.m_activeGroup;
            gui.OnSelectedItem(grid, item, pos, mod);
            // OnSelectedItem can change the active group, so the group saved before the call is
            // restored.
            gui.SetActiveGroup(group, false);
        }

        static void OnCargoRightClick(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            if (item == null || player == null) return;

            // The whole stack is dropped at the bird. The return value follows the same convention
            // as GearToBag: null, empty or a reason.
            string why = Cargo.DropAtBird(player, Cargo.Inventory, item, item.m_stack);
            if (why == null)
            {
                InventoryGui.instance?.m_moveItemEffects.Create(InventoryGui.instance.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                return;
            }
            if (why.Length > 0) CargoRefused(player, why);
        }

        /// <summary>
        /// Shared by cargo and gear. It says the reason and starts the red overlay that
        /// RefreshCargo fades.
        /// </summary>
        internal static void CargoRefused(Player player, string why)
        {
            Bond.Tell(player, why);
            s_cargoRefusedAt = Time.unscaledTime;
        }

        static void RefreshFeed(Player player, Companion bird, Species species, string name)
        {
            if (s_feedIcon == null) return;

            // The slot shows the first food of the species.
            string food = species.FirstFood;
            if (s_feedIconOf != food)
            {
                s_feedIcon.sprite = ItemIcon(food) ?? Icons.Feather();
                s_feedIconOf = food;
            }
            float left = Feeding.CooldownLeft(player);
            bool eating = bird != null && bird.Eating;
            // The icon is nearly opaque while eating and faint otherwise: 0.3 during the cooldown
            // and 0.35 when ready.
            s_feedIcon.color = new Color(1f, 1f, 1f, eating ? 0.9f : left > 0f ? 0.3f : 0.35f);
            s_feedText.text = eating ? "..." : "";
            // While the bird is eating, the cooldown disc is cleared and "..." shows instead.
            if (s_feedWait != null) s_feedWait.fillAmount = eating ? 0f : Feeding.CooldownShare(player);

            float since = Time.unscaledTime - s_refusedAt;
            if (s_feedRefused != null)
                s_feedRefused.color = new Color(0.85f, 0.12f, 0.08f, since < 1.2f ? 0.55f * (1f - since / 1.2f) : 0f);

            // The refusal reason stays in the tooltip for 4 s, longer than the 1.2 s flash. After
            // that the text follows eating, cooldown, or the feeding instructions.
            string text = since < 4f && s_refusedWhy != null ? s_refusedWhy
                : eating ? Loc.L("birdpanel.is_on_its_way_to_the", name)
                : left > 0f ? Loc.L("common.is_not_hungry_yet", name)
                : Loc.L("birdpanel.drop_food_here_you_put_one", name, Loc.L(species.DietWords), Loc.L(species.Plural),
                    FoodNames(species), Feeding.MealsWords);
            s_feedTip?.Set(Loc.L("birdpanel.feed", name), text, null, default(Vector2));
        }

        // Up to three of the foods it eats, by their in-game names.
        static string FoodNames(Species species)
        {
            List<string> names = new List<string>();
            foreach (string prefab in species.FoodPrefabs())
            {
                // Food prefabs with no item in ObjectDB are skipped and do not count toward the
                // three.
                ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                if (drop != null) names.Add(Loc.InSentence(Localization.instance.Localize(drop.m_itemData.m_shared.m_name)));
                if (names.Count == 3) break;
            }
            // Falls back to a generic phrase when none of the foods could be named.
            if (names.Count <= 0) return Loc.L("birdpanel.its_food");
            return string.Join(Loc.L("common.list_comma"), names);
        }

        /// <summary>
        /// Returns null when the name is empty, ObjectDB is absent or the prefab is not an item, so
        /// callers can fall back with ??.
        /// </summary>
        static Sprite ItemIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (drop == null) return null;
            return drop.m_itemData.GetIcon();
        }

        // The item being dragged was dropped on the food slot.
        internal static void OnFeedSlot()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null || gui.m_dragItem == null) return;

            // Feeding.Put follows the same convention: null on success, empty for a silent no,
            // otherwise a reason.
            string why = Feeding.Put(player, gui.m_dragInventory, gui.m_dragItem);
            if (why != null)
            {
                if (why.Length > 0) Refused(player, why);
                return;
            }
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            // Clears the held drag item after a successful feed.
            gui.SetupDragItem(null, null, 1);
        }

        /// <summary>
        /// Says the reason and stores it with the time, for the slot's flash and tooltip in
        /// RefreshFeed.
        /// </summary>
        internal static void Refused(Player player, string why)
        {
            Bond.Tell(player, why);
            s_refusedAt = Time.unscaledTime;
            s_refusedWhy = why;
        }

        // A soft-edged white disc for the cooldown fill, made once.
        static Sprite Disc()
        {
            if (s_disc != null) return s_disc;

            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Birdheim_Disc" };
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[64 * 64];
            const float Radius = 31f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance from the pixel's centre to the texture's centre.
                    float d = Mathf.Sqrt((x + 0.5f - 32f) * (x + 0.5f - 32f) + (y + 0.5f - 32f) * (y + 0.5f - 32f));
                    // Alpha is full within 30.5, zero beyond 31.5 and linear in between. For
                    // example, d = 31 gives 0.5, which becomes 127.
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(Radius - d + 0.5f) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            // The pivot is at the centre and the rect covers the whole 64×64 texture.
            s_disc = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            return s_disc;
        }

        // The background of one of the inventory's own slots.
        static Image SlotLook()
        {
            GameObject prefab = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
                ? InventoryGui.instance.m_playerGrid.m_elementPrefab : null;
            if (prefab == null) return null;
            return prefab.GetComponent<Image>();
        }

        /// <summary>
        /// Adds a tooltip that uses the shared prefab. It returns null and adds nothing when no
        /// prefab is found.
        /// </summary>
        static UITooltip Tooltip(GameObject go)
        {
            GameObject prefab = TooltipPrefab();
            if (prefab == null) return null;
            UITooltip tip = go.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = prefab;
            return tip;
        }

        // The tooltip the inventory's slots use, or any the game has loaded.
        static GameObject TooltipPrefab()
        {
            GameObject element = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
                ? InventoryGui.instance.m_playerGrid.m_elementPrefab : null;
            UITooltip tip = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
            if (tip != null && tip.m_tooltipPrefab != null) return tip.m_tooltipPrefab;
            // FindObjectsOfTypeAll also covers inactive objects and loaded assets, and the first
            // one with a prefab is used.
            foreach (UITooltip any in Resources.FindObjectsOfTypeAll<UITooltip>())
                if (any.m_tooltipPrefab != null) return any.m_tooltipPrefab;
            return null;
        }

        /// <summary>
        /// Stretches rect over its parent with the same inset on every side; a negative inset grows
        /// it outward.
        /// </summary>
        static void Fill(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        static Transform Copy(Transform source, Transform parent)
        {
            if (source == null) return null;
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            // Instantiate renames the copy, so the source's name is put back.
            copy.name = source.name;
            return copy.transform;
        }

        /// <summary>
        /// Clones the template onto the panel, with wrapping, auto sizing and raycasts off. Callers
        /// move it elsewhere when needed.
        /// </summary>
        static TMP_Text Text(TMP_Text template, string name, Vector2 pos, Vector2 size, float fontSize, Color color)
        {
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, s_panel.transform, false);
            go.name = name;
            TMP_Text text = go.GetComponent<TMP_Text>();
            // The named font is searched for on every call, and the template's own font is kept
            // when it is not found.
            text.font = FontAsset(template);
            text.fontSize = fontSize;
            text.enableAutoSizing = false;
            text.color = color;
            text.alignment = TextAlignmentOptions.CaplineLeft;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            Place((RectTransform)go.transform, new Vector2(0f, 1f), pos, size);
            return text;
        }

        // What the level hover says, as the game would show it.
        internal static string HoverLevel()
        {
            if (s_levelTip == null) return null;
            // Runs the tooltip's hover-start handler and returns whatever it left in m_text.
            s_levelTip.OnHoverStart(s_levelTip.gameObject);
            return s_levelTip.m_text;
        }

        static TMP_FontAsset FontAsset(TMP_Text fallback)
        {
            foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (asset.name == "Valheim-AveriaSansLibre") return asset;
            return fallback.font;
        }

        /// <summary>
        /// Anchors at a single point with a top-left pivot, so pos is the top left corner's offset
        /// from that anchor.
        /// </summary>
        static void Place(RectTransform rect, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Tears the UI down. The next Update with an open inventory and a bird builds it again.
        /// </summary>
        public static void Remove()
        {
            UITooltip.HideTooltip();
            // The group is let go before it is destroyed.
            Leave(InventoryGui.instance);
            s_dragging = false;
            // Destroying the holder also takes the panel, the tab and everything built under them.
            if (s_group != null) UnityEngine.Object.Destroy(s_group.gameObject);
            s_group = null;
            s_root = null;
            s_tabFrame = null;
            s_panelFrame = null;
            s_minimize = null;
            s_panel = null;
            s_tab = null;
            s_tabPortrait = null;
            s_tabOf = null;
            s_feedTip = null;
            s_feedIcon = null;
            s_feedText = null;
            s_feedRefused = null;
            s_feedWait = null;
            s_cargoGrid = null;
            s_cargoRoot = null;
            s_cargoWeight = null;
            s_levelTip = null;
            s_cargoRefused = null;
            s_cargoLocks[0] = s_cargoLocks[1] = null;
            s_gearGrid = null;
            s_gearLock = null;
            s_gearRoot = null;
            s_gearEmpty = null;
            // The disc's texture was made at runtime, so it is destroyed together with its sprite.
            if (s_disc != null) { UnityEngine.Object.Destroy(s_disc.texture); UnityEngine.Object.Destroy(s_disc); }
            s_disc = null;
        }
    }
}
