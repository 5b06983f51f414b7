/*
 * Runs an in-game terminal panel that lists the team's equipment and edits the shop's stock
 * limits, drawn with IMGUI in a virtual 1040×640 panel scaled to the screen. Tick should run each
 * frame before Draw. It opens or closes the panel, blocks player input and collects the mouse
 * click, wheel and Shift state into static fields. Draw renders the panel from those fields and
 * then clears the click and wheel. Item rows come from a Snapshot, which the host builds locally
 * and clients receive by polling through Net. Row buttons send Net requests, while the shop page
 * writes the plugin's config entries directly.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TruckItemTerminal;

/// <summary>Terminal panel, drawn with IMGUI.</summary>
internal static class TerminalUi {
    /// <summary>
    /// Palette shared by every Fill and Label call; Line also draws the panel border and the
    /// scrollbar thumb.
    /// </summary>
    private static readonly Color Back = new Color(0.03f, 0.05f, 0.045f, 0.97f);
    private static readonly Color Line = new Color(0.20f, 0.45f, 0.30f, 1f);
    private static readonly Color RowA = new Color(0.06f, 0.09f, 0.08f, 1f);
    private static readonly Color RowB = new Color(0.045f, 0.07f, 0.06f, 1f);
    private static readonly Color Hover = new Color(0.11f, 0.20f, 0.15f, 1f);
    private static readonly Color ButtonColor = new Color(0.10f, 0.22f, 0.15f, 1f);
    private static readonly Color ButtonHover = new Color(0.18f, 0.42f, 0.27f, 1f);
    private static readonly Color Text = new Color(0.78f, 0.95f, 0.83f, 1f);
    private static readonly Color Dim = new Color(0.45f, 0.60f, 0.50f, 1f);
    private static readonly Color Bright = new Color(0.40f, 1f, 0.55f, 1f);
    private static readonly Color Amber = new Color(1f, 0.70f, 0.28f, 1f);

    /// <summary>
    /// Panel size in virtual units, before Begin scales it to the screen; RowH is both the list row
    /// height and the scroll step unit.
    /// </summary>
    private const float PanelW = 1040f;
    private const float PanelH = 640f;
    private const float RowH = 30f;

    /// <summary>
    /// Mouse0 and Esc stay usable while the panel disables all other controls, so clicks and
    /// closing with Escape still reach Tick.
    /// </summary>
    private static readonly List<InputKey> allowedKeys = [InputKey.Mouse0, InputKey.Esc];

    internal static bool IsOpen { get; private set; }

    /// <summary>
    /// True while the host's shop-stock page is shown instead of the equipment list; Tick forces it
    /// off for clients each frame.
    /// </summary>
    private static bool shopPage;
    private static bool IsHost {
        get { return SemiFunc.IsMasterClientOrSingleplayer(); }
    }
    /// <summary>
    /// Index of the active filter tab, 0 to 6, matching the values CategoryOf returns; 0 shows
    /// everything.
    /// </summary>
    private static int category;
    /// <summary>
    /// Scroll position measured in rows, not pixels; Scroll clamps it and rounds it to the first
    /// visible row.
    /// </summary>
    private static float scroll;
    private static bool dragging;
    private static float dragOffset;
    /// <summary>
    /// click is set by Tick and consumed by the first widget that reports it through Clicked, so
    /// one press triggers at most one widget; Draw clears any unused click.
    /// </summary>
    private static bool click, held, shift;
    /// <summary>
    /// rawMouse holds Unity's bottom-left screen position, and Draw converts it into panel-space
    /// mouse coordinates.
    /// </summary>
    private static Vector2 mouse, rawMouse;
    private static float wheel;
    /// <summary>
    /// scale maps virtual units to pixels; originX and originY centre the panel in the scaled
    /// screen, and Pixels adds them back.
    /// </summary>
    private static float scale = 1f, originX, originY;
    /// <summary>
    /// One-shot flag that makes the next Tick ignore the open key once.
    /// </summary>
    private static bool keyBlocked;
    /// <summary>
    /// nextPoll and nextSnapshot are unscaled-time deadlines for the next client poll and the next
    /// host rebuild; setting either to 0 forces a refresh on the next Tick.
    /// </summary>
    private static float nextPoll, openedAt;
    private static float nextSnapshot;
    /// <summary>
    /// Data for the equipment list; null means nothing usable has arrived since the panel opened.
    /// </summary>
    private static Snapshot snapshot;

    /// <summary>
    /// Cache of display names by item key, cleared on each Open so a changed language shows at the
    /// next opening.
    /// </summary>
    private static readonly Dictionary<string, string> names = new Dictionary<string, string>();
    /// <summary>
    /// Status text from ShowMessage, shown in the footer until messageUntil.
    /// </summary>
    private static string message = "";
    private static float messageUntil;
    private static Font font;
    private static GUIStyle style;

    internal static void BlockKey() {
        keyBlocked = true;
    }

    /// <summary>
    /// Closes the panel when the game API is not ready. When closed, it only watches for the open
    /// key; when open, it checks whether to close, blocks input and refreshes data.
    /// </summary>
    internal static void Tick() {
        if (!Plugin.ManagersReady()) {
            if (IsOpen) {
                Close();
            }

            return;
        }
        IInputSystem input = UnityInput.Current;
        bool openPressed = input.GetKeyDown(Plugin.KeyOpen.Value);
        // The flag is cleared as soon as it has suppressed one key press, so it never blocks more
        // than the current frame.
        if (keyBlocked) {
            openPressed = false;
            keyBlocked = false;
        }

        if (!IsOpen) {
            if (openPressed && CanOpen()) {
                Open();
            }

            return;
        }

        // Walking more than 3.5 units away, the level ending, the player becoming unavailable, or
        // pressing the open key or Escape again all close the panel.
        if (!PlayerReady() || !Host.LevelRunning || !Terminal.InReach(3.5f) || openPressed ||
            input.GetKeyDown(KeyCode.Escape)) {
            Close();
            return;
        }

        // These disables are timed and are renewed on every open frame, so movement, aiming and
        // the Esc menu come back shortly after the panel closes.
        SemiFunc.InputDisableMovement();
        SemiFunc.InputDisableAiming();
        InputManager.instance.DisableControlsExcept(0.15f, allowedKeys);
        GameDirector.instance.SetDisableEscMenu(0.25f);
        SemiFunc.CursorUnlock(0.1f);
        Cursor.visible = true;

        // The click is only latched here and never cleared, because Draw may run several times per
        // frame and must still see it; Draw resets it after the widgets have had their turn.
        if (input.GetMouseButtonDown(0)) {
            click = true;
        }

        held = input.GetMouseButton(0);
        if (!held) {
            dragging = false;
        }

        shift = input.GetKey(KeyCode.LeftShift) || input.GetKey(KeyCode.RightShift);
        // Each reading is clamped to ±3 and added to what has gathered since the last Draw; Scroll
        // multiplies the total by 2 rows.
        wheel += Mathf.Clamp(input.mouseScrollDelta.y, -3f, 3f);
        rawMouse = input.mousePosition;

        if (IsHost) {
            // The host rebuilds the snapshot at most every 0.2 s; ShowMessage and the drop toggle
            // zero the deadline so a change shows at once.
            if (Time.unscaledTime >= nextSnapshot) {
                nextSnapshot = Time.unscaledTime + 0.2f;
                snapshot = Host.BuildSnapshot();
            }
        } else {
            shopPage = false;
            // Clients send code 0 with no key every 0.5 s. Row edits zero nextPoll so the answer
            // comes sooner.
            if (Time.unscaledTime >= nextPoll) {
                nextPoll = Time.unscaledTime + 0.5f;
                Net.Send(Op.State, null, 0);
            }

            // A reply stamped before the panel opened is ignored, so stale data from an earlier
            // session is never shown; snapshot stays null and DrawItems shows the loading text.
            snapshot = Net.RemoteTime >= openedAt ? Net.Remote : null;
        }
    }

    private static bool PlayerReady() {
        return PlayerAvatar.instance && !Priv.Get<bool>(Priv.PlayerDisabled, PlayerAvatar.instance) && InputManager.instance;
    }

    /// <summary>
    /// Opening requires a standing player, a running level, no text field in focus, no open menu
    /// page and an existing terminal.
    /// </summary>
    private static bool CanOpen() {
        if (Terminal.Placing || !Host.LevelRunning || !PlayerReady() || !SemiFunc.NoTextInputsActive()) {
            return false;
        }

        if (MenuManager.instance && Priv.Get<MenuPage>(Priv.MenuPage, MenuManager.instance)) {
            return false;
        }

        if (!Terminal.Exists) {
            return false;
        }

        // Looking at the terminal always works. When the OnlyAtTerminal setting is off, being in
        // range also works, checked here with a reach value of 0.
        return Terminal.LookedAt() || (!Plugin.OnlyAtTerminal.Value && Terminal.InReach(0f));
    }

    /// <summary>
    /// Resets every per-session field so that nothing from the last opening leaks in; a host who
    /// opens the panel in the shop run starts on the shop page.
    /// </summary>
    private static void Open() {
        IsOpen = true;
        openedAt = Time.unscaledTime;
        nextPoll = nextSnapshot = 0f;
        snapshot = null;
        click = dragging = false;
        wheel = scroll = 0f;
        message = "";
        names.Clear();
        if (IsHost && SemiFunc.RunIsShop()) {
            shopPage = true;
        }

        Sound(0);
    }

    internal static void Close() {
        if (!IsOpen) {
            return;
        }

        IsOpen = false;
        click = false;
        Cursor.visible = false;
        Sound(1);
    }

    /// <summary>
    /// kind 0 plays the open effect, 1 the close effect and any other value the click tick;
    /// exceptions are logged through Plugin.LogLimited rather than passed on.
    /// </summary>
    private static void Sound(int kind) {
        if (!MenuManager.instance) {
            return;
        }

        try {
            if (kind == 0) {
                MenuManager.instance.MenuEffectPopUpOpen();
            } else if (kind == 1) {
                MenuManager.instance.MenuEffectPopUpClose();
            } else {
                MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Tick, null, -1f, -1f);
            }
        } catch (Exception e) {
            Plugin.LogLimited("Sound", e);
        }
    }

    /// <summary>
    /// Sets a localized footer message for codes 1 to 7, with n as the count where the text uses
    /// one. Unknown codes return early, keeping the current message and its timer.
    /// </summary>
    internal static void ShowMessage(int code, int n) {
        switch (code) {
            case Msg.Spawning:
                message = n + (n == 1
                    ? Plugin.L(" Item wird gespawnt", " item spawning")
                    : Plugin.L(" Items werden gespawnt", " items spawning"));
                break;
            case Msg.Stowed:
                message = n + (n == 1
                    ? Plugin.L(" Item eingelagert", " item stored")
                    : Plugin.L(" Items eingelagert", " items stored"));
                break;
            case Msg.Nothing:
                message = Plugin.L("Dafür ist nichts mehr da", "Nothing left for that");
                break;
            case Msg.Kept:
                message = n + Plugin.L(" draußen geblieben: gehalten, ausgerüstet oder beladen",
                    " stayed out: held, equipped or loaded");
                break;
            case Msg.WrongPlace:
                message = Plugin.L("Spawnen geht nur im Level und im Truck dazwischen",
                    "Spawning only works in levels and in the truck between them");
                break;
            case Msg.ReadOnly:
                message = Plugin.L("Der Host erlaubt Mitspielern nur das Ansehen",
                    "The host only allows viewing");
                break;
            case Msg.Saved:
                message = Plugin.L("Startauswahl gespeichert", "Start selection saved");
                break;
            default:
                return;
        }
        // The message lasts 4 s. Zeroing nextSnapshot makes the host show the changed counts on
        // its next Tick.
        messageUntil = Time.unscaledTime + 4f;
        nextSnapshot = 0f;
    }

    // ------------------------------------------------------------------ drawing

    internal static void Draw() {
        // IMGUI entry point; it may run several times per frame and draws either the prompt or the
        // full panel.
        if (!Plugin.ManagersReady()) {
            return;
        }

        if (!IsOpen) {
            DrawPrompt();
            return;
        }

        Begin();
        GUI.depth = -1000;
        // Converts to panel space by flipping y and undoing scale and origin. On 1920×1080, scale
        // is 1.5 and the origin is (120, 40), so a raw mouse at (300, 900) becomes (80, 80).
        mouse = new Vector2(rawMouse.x / scale - originX, (Screen.height - rawMouse.y) / scale - originY);
        Fill(new Rect(-3, -3, PanelW + 6, PanelH + 6), Line);
        Fill(new Rect(0, 0, PanelW, PanelH), Back);

        DrawHeader();
        if (shopPage && IsHost) {
            DrawShop();
        } else {
            DrawItems();
        }

        // Clearing here drops any click no widget took, so it cannot fire a widget on the next
        // frame; the wheel total starts again at 0.
        click = false;
        wheel = 0f;
    }

    private static void Begin() {
        // Fits a virtual 1100×720 screen into the real one, using whichever axis is tighter, then
        // centres the 1040×640 panel inside it. The style and font are created once and reused.
        scale = Mathf.Min(Screen.height / 720f, Screen.width / 1100f);
        originX = (Screen.width / scale - PanelW) * 0.5f;
        originY = (Screen.height / scale - PanelH) * 0.5f;
        if (style == null) {
            font = Font.CreateDynamicFontFromOSFont(["Consolas", "Cascadia Mono", "Courier New", "Arial"], 16);
            style = new GUIStyle {
                font = font,
                clipping = TextClipping.Clip,
                wordWrap = false,
                richText = false
            };
        }
    }

    /// <summary>
    /// Shows a key hint near the lower middle of the screen while placing the terminal or while the
    /// panel can be opened at the terminal; otherwise nothing is drawn.
    /// </summary>
    private static void DrawPrompt() {
        string prompt;
        if (Terminal.Placing) {
            prompt = "[" + Plugin.KeyOpen.Value + "] " +
                     Plugin.L("Terminal hier anbringen    [Esc] Abbrechen", "Place terminal here    [Esc] Cancel");
        } else if (CanOpen() && Terminal.LookedAt()) {
            prompt = "[" + Plugin.KeyOpen.Value + "] " + Plugin.L("Item-Terminal öffnen", "Open item terminal");
        } else {
            return;
        }

        Begin();
        // The prompt is positioned in virtual-screen units, not panel units, so the origin is
        // zeroed after Begin set it.
        originX = originY = 0f;
        // Width is estimated at 9.5 units per character plus 40 padding; a 20-character prompt
        // gets a 230-unit box.
        float w = prompt.Length * 9.5f + 40f;
        Rect r = new Rect((Screen.width / scale - w) * 0.5f, 475.2f, w, 32f);
        Fill(r, new Color(0f, 0f, 0f, 0.65f));
        Label(r, prompt, Bright, 16, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Draws the title, page tabs, host-only terminal buttons and the category tabs. Each action
    /// that closes the panel returns at once so no later widget is drawn.
    /// </summary>
    private static void DrawHeader() {
        Label(new Rect(20f, 10f, 300f, 34f), "ITEM-TERMINAL", Bright, 24, TextAnchor.MiddleLeft);
        if (Tab(new Rect(250f, 12f, 160f, RowH), Plugin.L("Ausrüstung", "Equipment"), !shopPage)) {
            shopPage = false;
            scroll = 0f;
        }

        if (IsHost && Tab(new Rect(416f, 12f, 190f, RowH), Plugin.L("Shop-Angebot (Host)", "Shop stock (host)"), shopPage)) {
            shopPage = true;
            scroll = 0f;
        }

        if (IsHost) {
            if (Button(new Rect(734f, 12f, 150f, RowH), Plugin.L("Versetzen", "Move terminal"), true)) {
                Close();
                Terminal.StartPlacing();
                return;
            }

            if (Button(new Rect(890f, 12f, 90f, RowH), Plugin.L("Auto-Platz", "Auto spot"), true)) {
                Close();
                Terminal.ResetPlace();
                return;
            }
        }

        if (Button(new Rect(990f, 12f, RowH, RowH), "X", true)) {
            Close();
            return;
        }

        Fill(new Rect(20f, 50f, PanelW - 40f, 1f), Line);
        string[] tabs = Plugin.German
            ? ["Alle", "Waffen", "Drohnen", "Karren", "Heilung", "Upgrades", "Sonstiges"]
            : ["All", "Weapons", "Drones", "Carts", "Healing", "Upgrades", "Other"];
        // Tab index i becomes the category directly, so the order of these names must match
        // CategoryOf's return values.
        for (int i = 0; i < tabs.Length; i++) {
            if (Tab(new Rect(20f + i * 108f, 58f, 102f, 26f), tabs[i], category == i)) {
                category = i;
                scroll = 0f;
            }
        }
    }

    /// <summary>
    /// Maps an item type to a filter tab from 1 to 6; every type not listed, including power
    /// crystals, falls into 6 (Other).
    /// </summary>
    private static int CategoryOf(SemiFunc.itemType type) {
        switch (type) {
            case SemiFunc.itemType.grenade or
                SemiFunc.itemType.melee or
                SemiFunc.itemType.gun or
                SemiFunc.itemType.mine or
                SemiFunc.itemType.cart_laser:
                return 1;
            case SemiFunc.itemType.drone or
                SemiFunc.itemType.orb:
                return 2;
            case SemiFunc.itemType.cart or
                SemiFunc.itemType.pocket_cart or
                SemiFunc.itemType.cart_cannon:
                return 3;
            case SemiFunc.itemType.healthPack:
                return 4;
            case SemiFunc.itemType.item_upgrade or
                SemiFunc.itemType.player_upgrade:
                return 5;
            default:
                return 6;
        }
    }

    /// <summary>
    /// The name is looked up once per key and cached. It uses the localized name, falls back to
    /// itemName when that is missing, throws or is empty, and uses the key itself for unknown
    /// items.
    /// </summary>
    private static string NameOf(string key) {
        if (names.TryGetValue(key, out string value)) {
            return value;
        }

        value = key;
        if (StatsManager.instance.itemDictionary.TryGetValue(key, out Item item) && item) {
            try {
                value = item.itemNameLocalized ? item.itemNameLocalized.GetLocalizedString() : item.itemName;
            } catch (Exception) {
                value = item.itemName;
            }

            if (string.IsNullOrEmpty(value)) {
                value = string.IsNullOrEmpty(item.itemName) ? key : item.itemName;
            }
        }

        names[key] = value;
        return value;
    }

    /// <summary>
    /// In any tab but All, keys with no entry in the item dictionary are hidden, since their item
    /// is null.
    /// </summary>
    private static bool Shown(Item item) {
        return category == 0 || (item && CategoryOf(item.itemType) == category);
    }

    /// <summary>
    /// Lists the snapshot's rows for the active tab, sorted by display name. Each row has live
    /// (spawned) and level-start controls, and the bulk action buttons sit below the list.
    /// </summary>
    private static void DrawItems() {
        if (!IsOpen) {
            return;
        }

        Snapshot snap = snapshot;
        if (snap == null) {
            string say = IsHost || Time.unscaledTime - openedAt < 4f
                ? Plugin.L("Lade …", "Loading …")
                : Plugin.L("Keine Antwort vom Host. Hat der Host die Mod installiert?",
                           "No answer from the host. Does the host have the mod?");
            Label(new Rect(0f, 280f, PanelW, 40f), say, Dim, 18, TextAnchor.MiddleCenter);
            return;
        }

        // A client may act only when the snapshot's MayUse flag is set; otherwise every action
        // button is drawn disabled.
        bool allowed = IsHost || snap.MayUse;
        List<RowState> rows = new();
        int owned = 0, live = 0;
        // The owned and live totals cover all rows, not just those shown in the current tab.
        for (int i = 0; i < snap.Rows.Count; i++) {
            owned += snap.Rows[i].Owned;
            live += snap.Rows[i].Live;
            StatsManager.instance.itemDictionary.TryGetValue(snap.Rows[i].Key, out Item item);
            if (Shown(item)) {
                rows.Add(snap.Rows[i]);
            }
        }

        rows.Sort((a, b) => string.Compare(NameOf(a.Key), NameOf(b.Key), StringComparison.CurrentCultureIgnoreCase));

        Label(new Rect(790f, 58f, 230f, 26f),
            snap.CanSpawn ? live + " / " + owned + Plugin.L(" im Einsatz", " deployed") : owned + Plugin.L(" gekauft", " owned"),
            Text, 16, TextAnchor.MiddleRight);

        Label(new Rect(30f, 92f, 300f, 24f), "ITEM", Dim, 14, TextAnchor.MiddleLeft);
        Label(new Rect(430f, 92f, 100f, 24f), Plugin.L("GEKAUFT", "OWNED"), Dim, 14, TextAnchor.MiddleCenter);
        Label(new Rect(560f, 92f, 180f, 24f), Plugin.L("JETZT DRAUSSEN", "DEPLOYED NOW"), Dim, 14, TextAnchor.MiddleCenter);
        Label(new Rect(780f, 92f, 200f, 24f), Plugin.L("BEIM LEVELSTART", "AT LEVEL START"), Dim, 14, TextAnchor.MiddleCenter);

        Rect area = new Rect(20f, 118f, PanelW - 40f, 420f);
        Scroll(area, rows.Count, out int first, out int count);
        if (rows.Count == 0) {
            Label(area, Plugin.L("Noch nichts gekauft.", "Nothing bought yet."), Dim, 18, TextAnchor.MiddleCenter);
        }

        for (int i = 0; i < count; i++) {
            RowState row = rows[first + i];
            float y = area.y + i * RowH;
            RowBack(area, y, first + i);

            Label(new Rect(30f, y, 390f, RowH), NameOf(row.Key), Text, 16, TextAnchor.MiddleLeft);
            Label(new Rect(430f, y, 100f, RowH), row.Owned.ToString(), Text, 16, TextAnchor.MiddleCenter);

            if (snap.CanSpawn) {
                Label(new Rect(620f, y, 60f, RowH), row.Live.ToString(), row.Live > 0 ? Bright : Dim,
                    17, TextAnchor.MiddleCenter);
                // Shift sends ±999, which asks for as many as possible in one request, in place of
                // a single step.
                if (Button(new Rect(585f, y + 2f, 34f, 26f), "-", allowed && row.Live > 0)) {
                    Net.Send(Op.Live, row.Key, shift ? -999 : -1);
                }

                if (Button(new Rect(681f, y + 2f, 34f, 26f), "+", allowed && row.Live < row.Owned)) {
                    Net.Send(Op.Live, row.Key, shift ? 999 : 1);
                }
            } else {
                Label(new Rect(560f, y, 180f, RowH), "–", Dim, 16, TextAnchor.MiddleCenter);
            }

            // A negative Target means "all owned" and shows as "all". With Owned 3 it counts as 3,
            // so "-" sends 2 and from then on the row shows an explicit amber number.
            int target = row.Target < 0 ? row.Owned : row.Target;
            Label(new Rect(840f, y, 80f, RowH), row.Target < 0 ? Plugin.L("alle", "all") : target.ToString(),
                row.Target < 0 ? Text : Amber, 16, TextAnchor.MiddleCenter);
            if (Button(new Rect(840f - 35f, y + 2f, 34f, 26f), "-", allowed && target > 0)) {
                // Shift with "-" sends 0 and shift with "+" sends 999. Zeroing nextPoll lets a
                // client see the result on its next Tick.
                Net.Send(Op.Target, row.Key, shift ? 0 : target - 1);
                nextPoll = 0f;
            }

            if (Button(new Rect(921f, y + 2f, 34f, 26f), "+", allowed && target < row.Owned)) {
                Net.Send(Op.Target, row.Key, shift ? 999 : target + 1);
                nextPoll = 0f;
            }
        }

        float by = 550f;
        if (Button(new Rect(20f, by, 160f, 32f), Plugin.L("Alles spawnen", "Spawn all"), allowed && snap.CanSpawn)) {
            Net.Send(Op.SpawnAll, null, 0);
        }

        if (Button(new Rect(188f, by, 160f, 32f), Plugin.L("Alles einlagern", "Store all"), allowed && snap.CanSpawn)) {
            Net.Send(Op.StowAll, null, 0);
        }

        if (Button(new Rect(356f, by, 190f, 32f),
                Plugin.L("Ablage: ", "Drop: ") + (snap.ToCart ? "C.A.R.T." : Plugin.L("Truck-Boden", "truck floor")), allowed)) {
            // Sends the opposite of the current drop setting: 1 when items go to the truck floor,
            // 0 when they go to the C.A.R.T.
            Net.Send(Op.Destination, null, snap.ToCart ? 0 : 1);
            nextPoll = nextSnapshot = 0f;
        }

        if (Button(new Rect(590f, by, 190f, 32f), Plugin.L("Start = wie jetzt", "Start = as now"), allowed && snap.CanSpawn)) {
            Net.Send(Op.TargetFromLive, null, 0);
        }

        if (Button(new Rect(788f, by, 112f, 32f), Plugin.L("Start: alle", "Start: all"), allowed)) {
            Net.Send(Op.TargetAll, null, 0);
        }

        if (Button(new Rect(908f, by, 112f, 32f), Plugin.L("Start: keine", "Start: none"), allowed)) {
            Net.Send(Op.TargetNone, null, 0);
        }

        // The footer hint shows the queue count first, then the view-only note, then the Shift
        // tip. A recent ShowMessage text replaces any of these.
        string hint = snap.Pending > 0
            ? snap.Pending + Plugin.L(" Items in der Warteschlange", " items queued")
            : !allowed
                ? Plugin.L("Der Host erlaubt Mitspielern nur das Ansehen.", "The host only allows viewing.")
                : Plugin.L("Umschalt + Klick: alle auf einmal", "Shift + click: all at once");
        Footer(hint);
    }

    /// <summary>
    /// Host page: four slot quotas on top, then a per-item stock limit list. It writes config
    /// entries directly and sends no network request.
    /// </summary>
    private static void DrawShop() {
        if (!IsOpen) {
            return;
        }

        // Slot quotas use -1 for "default". The crystal default is given only as the range text
        // "4-5", which QuotaBox cannot parse and treats as 5.
        QuotaBox(0, "Items", Plugin.QuotaItems, ShopRules.VanillaQuota(0).ToString());
        QuotaBox(1, "Power Crystals", Plugin.QuotaCrystals, "4-5");
        QuotaBox(2, "Upgrades", Plugin.QuotaUpgrades, ShopRules.VanillaQuota(1).ToString());
        QuotaBox(3, "Health Packs", Plugin.QuotaHealth, ShopRules.VanillaQuota(2).ToString());

        Label(new Rect(30f, 160f, 300f, 24f), "ITEM", Dim, 14, TextAnchor.MiddleLeft);
        Label(new Rect(430f, 160f, 100f, 24f), Plugin.L("GEKAUFT", "OWNED"), Dim, 14, TextAnchor.MiddleCenter);
        Label(new Rect(560f, 160f, 220f, 24f), Plugin.L("HÖCHSTENS IM SHOP", "MAX IN SHOP"), Dim, 14, TextAnchor.MiddleCenter);
        Label(new Rect(800f, 160f, 90f, 24f), Plugin.L("STANDARD", "DEFAULT"), Dim, 14, TextAnchor.MiddleCenter);

        List<string> keys = new();
        foreach (KeyValuePair<string, Item> pair in StatsManager.instance.itemDictionary) {
            // Disabled items are left out. The list covers every known item in the active tab,
            // bought or not.
            if (pair.Value && !pair.Value.disabled && ShownInShop(pair.Value)) {
                keys.Add(pair.Key);
            }
        }

        keys.Sort((a, b) => string.Compare(NameOf(a), NameOf(b), StringComparison.CurrentCultureIgnoreCase));
        Rect area = new Rect(20f, 186f, PanelW - 40f, 360f);
        Scroll(area, keys.Count, out int first, out int count);

        for (int i = 0; i < count; i++) {
            string key = keys[first + i];
            Item item = StatsManager.instance.itemDictionary[key];
            float y = area.y + i * RowH;
            RowBack(area, y, first + i);

            int vanilla = ShopRules.VanillaLimit(item);
            int limit = Plugin.ShopLimits.Get(key);
            // A negative stored limit means the item uses its default, so target shows the default
            // value in normal text; a stored limit shows in amber.
            int target = limit < 0 ? vanilla : limit;
            int bought = SemiFunc.StatGetItemsPurchased(key);

            Label(new Rect(30f, y, 390f, RowH), NameOf(key), Text, 16, TextAnchor.MiddleLeft);
            Label(new Rect(430f, y, 100f, RowH), bought > 0 ? bought.ToString() : "–", bought > 0 ? Text : Dim,
                16, TextAnchor.MiddleCenter);
            Label(new Rect(640f, y, 60f, RowH), target.ToString(), limit < 0 ? Text : Amber, 17, TextAnchor.MiddleCenter);

            // Shift makes the step 5. Results stay within 0 to 99, so 3 minus 5 gives 0.
            int step = shift ? 5 : 1;
            if (Button(new Rect(605f, y + 2f, 34f, 26f), "-", target > 0)) {
                SetLimit(key, Mathf.Max(0, target - step), vanilla);
            }

            if (Button(new Rect(701f, y + 2f, 34f, 26f), "+", target < 99)) {
                SetLimit(key, Mathf.Min(99, target + step), vanilla);
            }

            Label(new Rect(800f, y, 90f, RowH), vanilla.ToString(), Dim, 16, TextAnchor.MiddleCenter);
            if (limit >= 0 && Button(new Rect(900f, y + 2f, 80f, 26f), Plugin.L("Zurück", "Reset"), true)) {
                Plugin.ShopLimits.Set(key, -1);
            }
        }

        float by = 554f;
        if (Button(new Rect(20f, by, 330f, 32f),
                Plugin.L("Besitz zählt zum Limit: ", "Owned items count: ") + YesNo(Plugin.OwnedCounts.Value), true)) {
            Plugin.OwnedCounts.Value = !Plugin.OwnedCounts.Value;
        }

        if (Button(new Rect(358f, by, 350f, 32f),
                Plugin.L("Erhöhte Items bevorzugen: ", "Prefer raised items: ") + YesNo(Plugin.PreferChanged.Value), true)) {
            Plugin.PreferChanged.Value = !Plugin.PreferChanged.Value;
        }

        // Clears all item limits and quotas back to -1 and turns OwnedCounts back on. The button
        // is enabled only when ShopRules reports something active.
        if (Button(new Rect(830f, by, 190f, 32f), Plugin.L("Alles auf Standard", "Reset everything"), ShopRules.Active)) {
            Plugin.ShopLimits.Clear();
            Plugin.QuotaItems.Value = Plugin.QuotaCrystals.Value = Plugin.QuotaUpgrades.Value =
                Plugin.QuotaHealth.Value = -1;
            Plugin.OwnedCounts.Value = true;
        }

        Footer(Plugin.L("Gilt ab dem nächsten Shop. Plätze auf Standard wachsen mit erhöhten Limits mit. Umschalt + Klick: 5er-Schritte",
            "Applies from the next shop. Default slots grow with raised limits. Shift + click: steps of 5"));
    }

    /// <summary>
    /// With the Other tab active, power crystals are always listed; every other case uses the
    /// normal tab filter.
    /// </summary>
    private static bool ShownInShop(Item item) {
        if (category == 6 && item.itemType == SemiFunc.itemType.power_crystal) {
            return true;
        }

        return Shown(item);
    }

    private static string YesNo(bool value) {
        return value ? Plugin.L("ja", "yes") : Plugin.L("nein", "no");
    }

    /// <summary>
    /// A limit equal to the default is stored as -1, so stepping back onto the default value brings
    /// back "use default" and hides the Reset button.
    /// </summary>
    private static void SetLimit(string key, int value, int vanilla) {
        Plugin.ShopLimits.Set(key, value == vanilla ? -1 : value);
    }

    /// <summary>
    /// Draws one of four slot-quota boxes, 252 units apart. A negative entry means default and
    /// shows the default text. Changes stay within 0 to 60.
    /// </summary>
    private static void QuotaBox(int index, string title, ConfigEntry<int> entry, string vanilla) {
        Rect box = new Rect(20f + index * 252f, 92f, 244f, 62f);
        Fill(box, RowA);
        Label(new Rect(box.x + 10f, box.y + 2f, 230f, 24f), Plugin.L("Plätze: ", "Slots: ") + title, Dim, 14,
            TextAnchor.MiddleLeft);

        bool def = entry.Value < 0;
        int value = entry.Value;
        // A default that is not a plain number, such as "4-5", falls back to 5, so the first "+"
        // stores 6 and the first "-" stores 4.
        if (def && !int.TryParse(vanilla, out value)) {
            value = 5;
        }

        if (Button(new Rect(box.x + 10f, box.y + 28f, 34f, 28f), "-", value > 0)) {
            entry.Value = Mathf.Max(0, value - (shift ? 5 : 1));
        }

        Label(new Rect(box.x + 46f, box.y + 28f, 60f, 28f), def ? vanilla : entry.Value.ToString(), def ? Text : Amber,
            18, TextAnchor.MiddleCenter);

        if (Button(new Rect(box.x + 108f, box.y + 28f, 34f, 28f), "+", value < 60)) {
            entry.Value = Mathf.Min(60, value + (shift ? 5 : 1));
        }

        if (!def && Button(new Rect(box.x + 154f, box.y + 28f, 80f, 28f), Plugin.L("Zurück", "Reset"), true)) {
            entry.Value = -1;
        }
    }

    private static void Footer(string hint) {
        // A message counts as fresh for 4 s after ShowMessage and then gives way to the page hint
        // again.
        bool fresh = message.Length > 0 && Time.unscaledTime < messageUntil;
        Label(new Rect(24f, PanelH - 44f, PanelW - 48f, RowH), fresh ? "> " + message : hint,
            fresh ? Amber : Dim, 15, TextAnchor.MiddleLeft);
    }

    // ------------------------------------------------------------------ widgets

    private static void Scroll(Rect area, int total, out int first, out int count) {
        int visible = Mathf.FloorToInt(area.height / RowH);
        // For a 420-unit area, visible is 14; with 20 rows max is 6, and with 14 or fewer rows
        // there is no bar and the scroll is reset to 0.
        float max = Mathf.Max(0, total - visible);
        if (area.Contains(mouse)) {
            scroll -= wheel * 2f;
        }

        if (max > 0f) {
            Rect bar = new Rect(area.xMax - 10f, area.y, 10f, visible * RowH);
            // The thumb has a minimum height of one row. With 20 rows, 14 visible and a 420-unit
            // bar, thumbH is 294 and scroll 3 puts it 63 units down.
            float thumbH = Mathf.Max(RowH, bar.height * visible / total);
            Rect thumb = new Rect(bar.x, bar.y + (bar.height - thumbH) * Mathf.Clamp01(scroll / max),
                bar.width, thumbH);
            // A press on the bar starts a drag and takes the click, so widgets under the bar
            // cannot react. Pressing outside the thumb centres the thumb on the mouse.
            if (click && bar.Contains(mouse)) {
                dragging = true;
                dragOffset = thumb.Contains(mouse) ? mouse.y - thumb.y : thumbH * 0.5f;
                click = false;
            }

            if (dragging) {
                // While dragging, the thumb position is mapped back into rows; Tick ends the drag
                // as soon as the button is released.
                scroll = (mouse.y - dragOffset - bar.y) / (bar.height - thumbH) * max;
            }

            scroll = Mathf.Clamp(scroll, 0f, max);
            thumb.y = bar.y + (bar.height - thumbH) * (scroll / max);
            Fill(bar, RowB);
            Fill(thumb, dragging || thumb.Contains(mouse) ? ButtonHover : Line);
        } else {
            scroll = 0f;
        }

        // Rounding the float scroll picks the top row. count may be 0 when total is 0, so the
        // calling loops draw nothing.
        first = Mathf.Clamp(Mathf.RoundToInt(scroll), 0, (int) max);
        count = Mathf.Min(visible, total - first);
    }

    private static void RowBack(Rect area, float y, int index) {
        // The row stops 14 units short of the area's width so the background stays clear of the
        // 10-unit scrollbar. Hover wins over the alternating row colours.
        Rect r = new Rect(area.x, y, area.width - 14f, RowH - 1f);
        Fill(r, r.Contains(mouse) ? Hover : index % 2 == 0 ? RowA : RowB);
    }

    /// <summary>
    /// Reports a click only on an inactive tab, so clicking the current tab neither resets scroll
    /// nor plays a sound.
    /// </summary>
    private static bool Tab(Rect r, string text, bool active) {
        bool over = r.Contains(mouse);
        Fill(r, active ? ButtonHover : over ? Hover : RowA);
        Label(r, text, active ? Color.white : Text, 15, TextAnchor.MiddleCenter);
        return Clicked(over && !active);
    }

    /// <summary>
    /// A disabled button is drawn dimmed and never reports a click, even when the mouse is over it.
    /// </summary>
    private static bool Button(Rect r, string text, bool enabled) {
        bool over = enabled && r.Contains(mouse);
        Fill(r, !enabled ? RowB : over ? ButtonHover : ButtonColor);
        Label(r, text, !enabled ? new Color(Dim.r, Dim.g, Dim.b, 0.4f) : over ? Color.white : Text,
            15, TextAnchor.MiddleCenter);
        return Clicked(over);
    }

    /// <summary>
    /// Takes the frame's click for the first hovered widget and plays the tick sound; widgets drawn
    /// later in the same frame see no click.
    /// </summary>
    private static bool Clicked(bool over) {
        if (!over || !click) {
            return false;
        }

        click = false;
        Sound(2);
        return true;
    }

    /// <summary>
    /// Converts panel units to screen pixels. Height is at least 1 pixel so 1-unit divider lines
    /// still show on small screens.
    /// </summary>
    private static Rect Pixels(Rect r) {
        return new Rect(Mathf.Round((r.x + originX) * scale), Mathf.Round((r.y + originY) * scale),
            Mathf.Round(r.width * scale), Mathf.Max(1f, Mathf.Round(r.height * scale)));
    }

    /// <summary>
    /// Tints the white texture to draw a solid rectangle, then restores GUI.color so later IMGUI
    /// calls are not affected.
    /// </summary>
    private static void Fill(Rect r, Color color) {
        Color old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(Pixels(r), Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Uses the shared style, so font size, alignment and colour must be set on every call. Size
    /// scales with the screen but never goes below 8.
    /// </summary>
    private static void Label(Rect r, string text, Color color, int size, TextAnchor anchor) {
        style.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
        style.alignment = anchor;
        style.normal.textColor = color;
        GUI.Label(Pixels(r), text, style);
    }
}
