/*
 * Sets up the host and client settings, starts networking and applies four Harmony patches, then
 * drives the terminal every frame. Host logic ticks only on the master client or in singleplayer,
 * once the game's managers exist; terminal and UI logic tick on every client. CountMap stores
 * item-name counts as "name=count" pairs inside one config string and reparses them only when that
 * string changes. ShopRules works in three steps. Before the shop builds its item pools, it
 * rewrites each item's shop limit and the slot quotas. After the pools exist, it enlarges the
 * quotas and reorders the pools. Once the shelf slots are collected, it clones slots where the
 * quota needs more than exist. Each patch wraps its call in try/catch and sends errors to a
 * rate-limited log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TruckItemTerminal;

[BepInPlugin(Guid, "Truck Item Terminal", Version)]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "examplemodder.truckitemterminal";
    public const string Version = "1.0.1";

    /// <summary>
    /// Assigned first thing in Awake; null! only silences nullable warnings until then.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Set in Start, after looking up another spawn-limit plugin by its GUID.
    /// </summary>
    internal static bool OtherLimitMod;

    // --- Settings (Host; defined on every client) -------------------------
    internal static ConfigEntry<KeyCode> KeyOpen = null!;
    internal static ConfigEntry<bool> OnlyAtTerminal = null!;
    internal static ConfigEntry<UiLanguage> Language = null!;
    internal static ConfigEntry<bool> ClientsMayUse = null!;
    internal static ConfigEntry<bool> RemoveLimit = null!;
    internal static ConfigEntry<bool> PreferCart = null!;
    internal static ConfigEntry<float> SpawnDelay = null!;
    /// <summary>
    /// Item name to start count, wrapped around the "Startauswahl" string entry.
    /// </summary>
    internal static CountMap Loadout = null!;

    // Shop slot counts: -1 keeps the game's default.
    internal static ConfigEntry<int> QuotaItems = null!;
    internal static ConfigEntry<int> QuotaCrystals = null!;
    internal static ConfigEntry<int> QuotaUpgrades = null!;
    internal static ConfigEntry<int> QuotaHealth = null!;

    internal static ConfigEntry<bool> OwnedCounts = null!;
    internal static ConfigEntry<bool> PreferChanged = null!;
    /// <summary>
    /// Item name to maximum shop count. A missing name reads as -1 from Get, which ShopRules treats
    /// as the game's own limit.
    /// </summary>
    internal static CountMap ShopLimits = null!;

    // Where the host put the terminal, relative to the truck-screen monitor.
    internal static ConfigEntry<string> PoseLevel = null!;
    internal static ConfigEntry<string> PoseLobby = null!;
    internal static ConfigEntry<string> PoseShop = null!;

    private void Awake()
    {
        Log = Logger;
        // Detaching from the parent and marking the object HideAndDontSave keeps it out of the
        // hierarchy and out of scene saves. Update and OnGUI below depend on this component
        // staying alive.
        transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        KeyOpen = Config.Bind("Allgemein", "Taste", KeyCode.F, "Öffnet und schließt das Terminal.");
        OnlyAtTerminal = Config.Bind("Allgemein", "NurAmTerminal", true,
            "true: nur öffnen, wenn man am Terminal steht und es ansieht. false: überall im Truck.");
        Language = Config.Bind("Allgemein", "Sprache", UiLanguage.Auto, "Sprache der Terminal-Oberfläche.");

        ClientsMayUse = Config.Bind("Host", "MitspielerDuerfenBedienen", true,
            "Dürfen Mitspieler Items spawnen, einlagern und die Startauswahl ändern? Zählt nur beim Host.");
        RemoveLimit = Config.Bind("Host", "SpawnLimitAufheben", true,
            "Alle gekauften Items spawnen, auch über das Item-Limit und die Regalplätze hinaus. Zählt nur beim Host.");
        PreferCart = Config.Bind("Host", "AblageImCart", true,
            "Items ohne Regalplatz und nachträglich gespawnte Items kommen in den C.A.R.T. (sonst auf den Truck-Boden).");
        // AcceptableValueRange makes BepInEx clamp the value into 0.05 to 1 seconds.
        SpawnDelay = Config.Bind("Host", "SpawnAbstand", 0.12f,
            new ConfigDescription("Sekunden zwischen zwei gespawnten Items.",
                new AcceptableValueRange<float>(0.05f, 1f)));
        Loadout = new CountMap(Config.Bind("Host", "Startauswahl", "",
            "Wird vom Terminal geschrieben: Item=Anzahl beim Levelstart. Nicht gelistet = alle gekauften."));

        // One range shared by all four quota entries; -1 is the only value below zero and means
        // "keep the game's count".
        var span = new AcceptableValueRange<int>(-1, 60);
        QuotaItems = Config.Bind("Shop", "PlaetzeItems", -1,
            new ConfigDescription("Plätze für normale Items im Shop. -1 = Standard.", span));
        QuotaCrystals = Config.Bind("Shop", "PlaetzeKristalle", -1,
            new ConfigDescription("Plätze für Power Crystals. -1 = Standard (4-5).", span));
        QuotaUpgrades = Config.Bind("Shop", "PlaetzeUpgrades", -1,
            new ConfigDescription("Plätze für Upgrades. -1 = Standard.", span));
        QuotaHealth = Config.Bind("Shop", "PlaetzeHealthPacks", -1,
            new ConfigDescription("Plätze für Health Packs. -1 = Standard.", span));
        OwnedCounts = Config.Bind("Shop", "BesitzAnrechnen", true,
            "true (Standard im Spiel): bereits gekaufte Items verringern das Limit im Shop. false: das Limit gilt pro Shop-Besuch.");
        PreferChanged = Config.Bind("Shop", "ErhoehteItemsBevorzugen", true,
            "Items mit erhöhtem Limit bekommen zuerst einen Platz im Shop.");
        ShopLimits = new CountMap(Config.Bind("Shop", "Limits", "",
            "Wird vom Terminal geschrieben: Item=maximale Anzahl im Shop. Nicht gelistet = Standard."));

        PoseLevel = Config.Bind("Position", "Level", "",
            "Vom Host festgelegte Position relativ zum Truck-Bildschirm. Leer = automatisch.");
        PoseLobby = Config.Bind("Position", "Lobby", "", "Wie oben, für den Truck zwischen den Leveln.");
        PoseShop = Config.Bind("Position", "Shop", "", "Wie oben, für den Truck am Shop.");

        Net.Init();

        // Each patch class is applied on its own, so a failure in one still lets the other three
        // install.
        var harmony = new Harmony(Guid);
        PatchOne(harmony, typeof(PatchPurchasedItems));
        PatchOne(harmony, typeof(PatchWalkieBox));
        PatchOne(harmony, typeof(PatchShopPool));
        PatchOne(harmony, typeof(PatchShopVolumes));
        Log.LogInfo("Truck Item Terminal " + Version + " geladen.");
    }

    /// <summary>
    /// A failed patch is only logged; the plugin keeps loading without that feature.
    /// </summary>
    private static void PatchOne(Harmony harmony, Type type)
    {
        try
        {
            harmony.CreateClassProcessor(type).Patch();
        }
        catch (Exception e)
        {
            Log.LogError("Patch " + type.Name + " fehlgeschlagen: " + e);
        }
    }

    private void Start()
    {
        // Both plugins are left running side by side; finding the other one only produces a
        // warning.
        OtherLimitMod = Chainloader.PluginInfos.ContainsKey("HeroHanex.NoItemSpawnLimit");
        if (OtherLimitMod)
        {
            Log.LogWarning("NoItemSpawnLimit ist ebenfalls aktiv. Beides läuft zusammen, " +
                           "die andere Mod wird aber nicht mehr gebraucht.");
        }
    }

    private void Update()
    {
        try
        {
            // The four manager checks come first so the master-client query runs only once the
            // game is set up.
            if (ManagersReady() && SemiFunc.IsMasterClientOrSingleplayer())
            {
                Host.Tick();
            }
            Terminal.Tick();
            TerminalUi.Tick();
        }
        catch (Exception e)
        {
            // One try block covers all three ticks, so an exception in Host.Tick also skips
            // Terminal.Tick and TerminalUi.Tick for that frame.
            LogLimited("Update", e);
        }
    }

    private void OnGUI()
    {
        // OnGUI runs once per GUI event; drawing only on Repaint draws once per frame and ignores
        // layout and input events.
        if (Event.current == null || Event.current.type != EventType.Repaint)
        {
            return;
        }
        try
        {
            TerminalUi.Draw();
        }
        catch (Exception e)
        {
            // The UI is closed on a drawing error, so a broken screen does not throw again on
            // every repaint.
            TerminalUi.Close();
            LogLimited("OnGUI", e);
        }
    }

    internal static bool ManagersReady()
    {
        // Unity's bool conversion is false for both null and destroyed objects, so each manager
        // must be alive.
        return RunManager.instance && GameManager.instance && StatsManager.instance && ItemManager.instance;
    }

    /// <summary>
    /// Logs at most one error per key every 10 seconds of unscaled time. For example, errors under
    /// "Update" at 3 s and 8 s log only the first; one at 13.5 s logs again. Unscaled time keeps
    /// the window running while timeScale is 0.
    /// </summary>
    internal static void LogLimited(string where, Exception e)
    {
        if (lastError.TryGetValue(where, out float at) && Time.unscaledTime - at < 10f)
        {
            return;
        }
        lastError[where] = Time.unscaledTime;
        Log.LogError(where + ": " + e);
    }

    private static readonly Dictionary<string, float> lastError = new();

    /// <summary>
    /// Auto follows the operating system language; any other setting picks German only for Deutsch.
    /// </summary>
    internal static bool German =>
        Language.Value == UiLanguage.Auto
            ? Application.systemLanguage == SystemLanguage.German
            : Language.Value == UiLanguage.Deutsch;

    internal static string L(string de, string en) => German ? de : en;
}

/// <summary>Item-name keyed counts stored inside a config string.</summary>
internal class CountMap
{
    private readonly ConfigEntry<string> entry;
    private readonly Dictionary<string, int> map = new();
    /// <summary>
    /// Text that map was last built from or written to. It starts null, so the first Sync always
    /// parses, even an empty entry.
    /// </summary>
    private string parsed;

    internal CountMap(ConfigEntry<string> entry)
    {
        this.entry = entry;
    }

    /// <summary>
    /// Reparses only when the entry's text differs from parsed, which picks up edits made outside
    /// this class. For example, "A=3; B = 2;C=-1;=4" gives A=3 and B=2. C is dropped as negative
    /// and "=4" as nameless. LastIndexOf keeps any earlier '=' in the name, and a repeated name
    /// keeps its last count.
    /// </summary>
    private void Sync()
    {
        string raw = entry.Value ?? "";
        if (raw == parsed)
        {
            return;
        }
        parsed = raw;
        map.Clear();
        foreach (string part in raw.Split(';'))
        {
            int cut = part.LastIndexOf('=');
            if (cut > 0 && int.TryParse(part.Substring(cut + 1).Trim(), out int count) && count >= 0)
            {
                map[part.Substring(0, cut).Trim()] = count;
            }
        }
    }

    /// <summary>
    /// Writes the pairs in dictionary enumeration order. Setting parsed before entry.Value lets the
    /// next Sync see its own text and skip reparsing.
    /// </summary>
    private void Save()
    {
        var text = new System.Text.StringBuilder();
        foreach (var pair in map)
        {
            if (text.Length > 0)
            {
                text.Append(';');
            }
            text.Append(pair.Key).Append('=').Append(pair.Value);
        }
        parsed = text.ToString();
        entry.Value = parsed;
    }

    internal int Count { get { Sync(); return map.Count; } }
    /// <summary>
    /// Returns -1 for a name that is not stored; stored counts are never negative.
    /// </summary>
    internal int Get(string key) { Sync(); return map.TryGetValue(key, out int v) ? v : -1; }

    /// <summary>
    /// A negative value deletes the name; every call rewrites the whole config string.
    /// </summary>
    internal void Set(string key, int value)
    {
        Sync();
        if (value < 0)
        {
            map.Remove(key);
        }
        else
        {
            map[key] = value;
        }
        Save();
    }

    /// <summary>
    /// Same rule as Set for each pair, but only one Save for the whole batch.
    /// </summary>
    internal void SetMany(IDictionary<string, int> values)
    {
        Sync();
        foreach (var pair in values)
        {
            if (pair.Value < 0)
            {
                map.Remove(pair.Key);
            }
            else
            {
                map[pair.Key] = pair.Value;
            }
        }
        Save();
    }

    /// <summary>
    /// No Sync is needed first because the map is emptied anyway.
    /// </summary>
    internal void Clear()
    {
        map.Clear();
        Save();
    }
}

/// <summary>
/// Reflection handles on non-public game members. Get returns the type's default when the handle or
/// object is null or the stored value is not a T.
/// </summary>
internal static class Priv
{
    internal static readonly FieldInfo InstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
    internal static readonly FieldInfo TakenNames = AccessTools.Field(typeof(StatsManager), "takenItemNames");
    internal static readonly FieldInfo CartInside = AccessTools.Field(typeof(PhysGrabCart), "inCart");
    internal static readonly FieldInfo CartItems = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
    internal static readonly FieldInfo Equipping = AccessTools.Field(typeof(ItemEquippable), "isEquipping");
    internal static readonly FieldInfo VehicleSeated = AccessTools.Field(typeof(ItemVehicle), "hasAnySeatedPlayerCached");
    internal static readonly FieldInfo MenuPage = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
    internal static readonly FieldInfo PlayerDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    internal static readonly MethodInfo SaveBattery =
        AccessTools.Method(typeof(ItemBattery), "SaveBatteryCharge");

    internal static T Get<T>(FieldInfo field, object obj)
    {
        if (field == null || obj == null)
        {
            return default;
        }
        object value = field.GetValue(obj);
        return value is T typed ? typed : default;
    }
}

// --- Which items the truck may start with -------------------------------

[HarmonyPatch(typeof(ItemManager), "GetPurchasedItems")]
internal static class PatchPurchasedItems
{
    /// <summary>
    /// Priority.Last runs this after other postfixes on the same method, so Host rebuilds from
    /// their result.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void Postfix(ItemManager __instance)
    {
        try
        {
            Host.RebuildPurchased(__instance);
        }
        catch (Exception e)
        {
            Plugin.LogLimited("GetPurchasedItems", e);
        }
    }
}

[HarmonyPatch(typeof(ItemWalkieBox), "OutOfStore")]
internal static class PatchWalkieBox
{
    [HarmonyPrefix]
    private static void Prefix(out HashSet<ItemWalkieTalkie> __state)
    {
        // Records every walkie-talkie that exists before OutOfStore runs; Harmony passes this set
        // to the postfix as __state.
        __state = new HashSet<ItemWalkieTalkie>(Object.FindObjectsByType<ItemWalkieTalkie>(FindObjectsSortMode.None));
    }

    [HarmonyPostfix]
    private static void Postfix(ItemWalkieBox __instance, HashSet<ItemWalkieTalkie> __state)
    {
        try
        {
            // With the before-set, Host can tell which walkie-talkies OutOfStore created.
            Host.RegisterWalkies(__instance, __state);
        }
        catch (Exception e)
        {
            Plugin.LogLimited("Walkies", e);
        }
    }
}

// --- Adjustable shop quotas ----------------------------------------------

[HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
internal static class PatchShopPool
{
    [HarmonyPrefix]
    private static void Prefix(ShopManager __instance)
    {
        // Only the master client rewrites limits and quotas; on other clients the game values stay
        // untouched.
        if (SemiFunc.IsNotMasterClient())
        {
            return;
        }
        try
        {
            ShopRules.BeforePool(__instance);
        }
        catch (Exception e)
        {
            Plugin.LogLimited("ShopPool", e);
        }
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void Postfix(ShopManager __instance)
    {
        if (SemiFunc.IsNotMasterClient())
        {
            return;
        }
        try
        {
            // Runs after the game has filled the potential pools, which Raised and Prefer read.
            ShopRules.AfterPool(__instance);
        }
        catch (Exception e)
        {
            Plugin.LogLimited("ShopPool", e);
        }
    }
}

[HarmonyPatch(typeof(ShopManager), "GetAllItemVolumesInScene")]
internal static class PatchShopVolumes
{
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void Postfix(ShopManager __instance)
    {
        if (SemiFunc.IsNotMasterClient())
        {
            return;
        }
        try
        {
            // Runs once the shop's slot list is gathered, so AddSlots counts and extends
            // shop.itemVolumes.
            ShopRules.AddSlots(__instance);
        }
        catch (Exception e)
        {
            Plugin.LogLimited("ShopVolumes", e);
        }
    }
}

/// <summary>Shop quota math, kept outside the patch classes so each patch
/// only sets up try/catch.</summary>
internal static class ShopRules
{
    /// <summary>
    /// True when any shop setting differs from its default: a listed limit, OwnedCounts off or any
    /// quota at 0 or above. Only AddSlots checks it.
    /// </summary>
    internal static bool Active =>
        Plugin.ShopLimits.Count > 0 || !Plugin.OwnedCounts.Value ||
        Plugin.QuotaItems.Value >= 0 || Plugin.QuotaCrystals.Value >= 0 ||
        Plugin.QuotaUpgrades.Value >= 0 || Plugin.QuotaHealth.Value >= 0;

    /// <summary>
    /// The value found before a change and the value written, used to recover the game's value on
    /// later runs.
    /// </summary>
    private class Changed
    {
        internal int Original;
        internal int Applied;
    }

    private static readonly Dictionary<Item, Changed> changed = new();
    /// <summary>
    /// Index 0 is the item quota, 1 the upgrade quota and 2 the health pack quota. The crystal
    /// quota has no record.
    /// </summary>
    private static readonly Changed[] quotas = new Changed[3];

    /// <summary>What a limit is worth without the change ShopRules made.
    /// If the field no longer holds the value ShopRules applied, the
    /// current value counts.</summary>
    internal static int VanillaLimit(Item item)
    {
        // For example, with Original 1 and Applied 3, a field still at 3 yields 1. A field the
        // game reset to 1, or changed to 2, yields that current value.
        return changed.TryGetValue(item, out Changed c) && item.maxAmountInShop == c.Applied
            ? c.Original
            : item.maxAmountInShop;
    }

    internal static int VanillaQuota(int index)
    {
        // Without a shop instance there is no quota to read, so 0 is returned.
        ShopManager shop = ShopManager.instance;
        if (!shop)
        {
            return 0;
        }
        int current = index == 0 ? shop.itemSpawnTargetAmount
                    : index == 1 ? shop.itemUpgradesAmount
                                 : shop.itemHealthPacksAmount;
        return quotas[index] != null && quotas[index].Applied == current
            ? quotas[index].Original
            : current;
    }

    /// <summary>
    /// Runs before every pool build and starts from the recovered game limit, so repeated visits do
    /// not stack changes. Example: game limit 2, item not listed, OwnedCounts off and 3 bought
    /// gives 2+3=5, recorded as Original 2 and Applied 5. A limit of 0 gets no owned count added,
    /// so a disabled item stays disabled. When the result equals the game limit, the record is
    /// dropped and the field restored.
    /// </summary>
    internal static void BeforePool(ShopManager shop)
    {
        StatsManager stats = StatsManager.instance;
        foreach (var pair in stats.itemDictionary)
        {
            Item item = pair.Value;
            if (!item)
            {
                continue;
            }
            int vanilla = VanillaLimit(item);
            int wanted = Plugin.ShopLimits.Get(pair.Key);
            int limit = wanted >= 0 ? wanted : vanilla;
            if (!Plugin.OwnedCounts.Value && limit > 0)
            {
                limit += Mathf.Max(0, SemiFunc.StatGetItemsPurchased(pair.Key));
            }
            if (limit == vanilla)
            {
                changed.Remove(item);
                item.maxAmountInShop = vanilla;
            }
            else
            {
                changed[item] = new Changed { Original = vanilla, Applied = limit };
                item.maxAmountInShop = limit;
            }
        }

        // Quotas set to -1 get their game value back here. The crystal quota is handled only in
        // AfterPool.
        shop.itemSpawnTargetAmount = Quota(0, Plugin.QuotaItems.Value);
        shop.itemUpgradesAmount = Quota(1, Plugin.QuotaUpgrades.Value);
        shop.itemHealthPacksAmount = Quota(2, Plugin.QuotaHealth.Value);
    }

    /// <summary>
    /// Each call stores the recovered game value beside the applied one, so VanillaQuota can undo
    /// it on the next run. A negative wish clears the record.
    /// </summary>
    private static int Quota(int index, int wanted)
    {
        int original = VanillaQuota(index);
        if (wanted < 0)
        {
            quotas[index] = null;
            return original;
        }
        quotas[index] = new Changed { Original = original, Applied = wanted };
        return wanted;
    }

    internal static void AfterPool(ShopManager shop)
    {
        // Crystals use the configured count, or the game's count plus the slots that raised limits
        // add.
        shop.itemConsumablesAmount = Plugin.QuotaCrystals.Value >= 0
            ? Plugin.QuotaCrystals.Value
            : shop.itemConsumablesAmount + Raised(shop.potentialItemConsumables);
        if (Plugin.QuotaItems.Value < 0)
        {
            // Unconfigured quotas grow by the raised slots and pass through Quota so the game's
            // value stays recoverable. Example: game quota 8 with 3 raised slots becomes 11,
            // recorded as Original 8 and Applied 11.
            shop.itemSpawnTargetAmount = Quota(0, shop.itemSpawnTargetAmount + Raised(shop.potentialItems));
        }
        if (Plugin.QuotaUpgrades.Value < 0)
        {
            shop.itemUpgradesAmount = Quota(1, shop.itemUpgradesAmount + Raised(shop.potentialItemUpgrades));
        }
        if (Plugin.QuotaHealth.Value < 0)
        {
            shop.itemHealthPacksAmount = Quota(2, shop.itemHealthPacksAmount + Raised(shop.potentialItemHealthPacks));
        }

        // Reordering needs the option switched on and at least one listed limit, since only listed
        // items can be raised.
        if (!Plugin.PreferChanged.Value || Plugin.ShopLimits.Count == 0)
        {
            return;
        }
        Prefer(shop.potentialItems);
        Prefer(shop.potentialItemConsumables);
        Prefer(shop.potentialItemUpgrades);
        Prefer(shop.potentialItemHealthPacks);
        foreach (List<Item> pool in shop.potentialSecretItems.Values)
        {
            Prefer(pool);
        }
    }

    /// <summary>Slots the configured limits add on top of the vanilla limit.</summary>
    private static int Raised(List<Item> pool)
    {
        // Counts how many copies of each item the pool holds.
        var counts = new Dictionary<Item, int>();
        for (int i = 0; i < pool.Count; i++)
        {
            if (pool[i])
            {
                counts.TryGetValue(pool[i], out int n);
                counts[pool[i]] = n + 1;
            }
        }
        int extra = 0;
        foreach (var pair in counts)
        {
            int wanted = Plugin.ShopLimits.Get(pair.Key.name);
            // Each item adds its raise over the game limit, capped by its copies. For example, 4
            // copies, game limit 1 and wish 3 add min(2,4)=2. An unlisted item gives -1 minus the
            // limit, clamped to 0.
            extra += Mathf.Clamp(wanted - VanillaLimit(pair.Key), 0, pair.Value);
        }
        return extra;
    }

    /// <summary>
    /// Stable split that moves items whose listed limit beats the game limit to the end of the
    /// list. Both groups keep their order, and null entries stay with the others.
    /// </summary>
    private static void Prefer(List<Item> pool)
    {
        var others = new List<Item>();
        var preferred = new List<Item>();
        for (int i = 0; i < pool.Count; i++)
        {
            bool raised = pool[i] && Plugin.ShopLimits.Get(pool[i].name) > VanillaLimit(pool[i]);
            (raised ? preferred : others).Add(pool[i]);
        }
        if (preferred.Count == 0)
        {
            return;
        }
        pool.Clear();
        pool.AddRange(others);
        pool.AddRange(preferred);
    }

    internal static void AddSlots(ShopManager shop)
    {
        // Slots are added only in the shop level and only when some shop setting is changed.
        if (!Active || !SemiFunc.RunIsShop())
        {
            return;
        }
        int added = 0;
        int missing = 0;
        AddSlotsFor(shop, shop.potentialItems, shop.itemSpawnTargetAmount, Plugin.QuotaItems.Value, ref added, ref missing);
        AddSlotsFor(shop, shop.potentialItemConsumables, shop.itemConsumablesAmount, Plugin.QuotaCrystals.Value, ref added, ref missing);
        AddSlotsFor(shop, shop.potentialItemUpgrades, shop.itemUpgradesAmount, Plugin.QuotaUpgrades.Value, ref added, ref missing);
        AddSlotsFor(shop, shop.potentialItemHealthPacks, shop.itemHealthPacksAmount, Plugin.QuotaHealth.Value, ref added, ref missing);
        if (added > 0 || missing > 0)
        {
            Plugin.Log.LogInfo("Shop: " + added + " zusätzliche Plätze, " + missing + " ohne freien Platz.");
        }
    }

    private static void AddSlotsFor(ShopManager shop, List<Item> pool, int quota, int configured,
        ref int added, ref int missing)
    {
        // An unconfigured quota with no raised items needs no extra slots.
        if (configured < 0 && Raised(pool) == 0)
        {
            return;
        }
        var wanted = new Dictionary<SemiFunc.itemVolume, int>();
        var have = new Dictionary<SemiFunc.itemVolume, int>();
        for (int i = 0; i < pool.Count; i++)
        {
            if (pool[i])
            {
                Add(wanted, pool[i].itemVolume);
            }
        }
        for (int i = 0; i < shop.itemVolumes.Count; i++)
        {
            if (shop.itemVolumes[i])
            {
                Add(have, shop.itemVolumes[i].itemVolume);
            }
        }

        // Quota as the potential pool allows it, not the raw number.
        int fillable = 0;
        foreach (var pair in wanted)
        {
            have.TryGetValue(pair.Key, out int h);
            fillable += Mathf.Min(pair.Value, h);
        }
        // For example, a quota of 14 with 12 pool items and 10 fillable needs min(14,12)-10 = 2
        // new slots.
        int needed = Mathf.Min(quota, pool.Count) - fillable;

        // Walks from the end of the pool, where Prefer put raised items. Only item types with
        // fewer slots than pool items get a new slot.
        for (int i = pool.Count - 1; i >= 0 && needed > 0; i--)
        {
            if (!pool[i])
            {
                continue;
            }
            SemiFunc.itemVolume type = pool[i].itemVolume;
            have.TryGetValue(type, out int h);
            if (wanted[type] <= h)
            {
                continue;
            }
            needed--;
            if (CloneSlot(shop, type))
            {
                Add(have, type);
                added++;
            }
            else
            {
                missing++;
                // Once cloning a type fails, its wanted count drops to 0, so later items of that
                // type are skipped instead of retried.
                wanted[type] = 0;
            }
        }
    }

    private static void Add(Dictionary<SemiFunc.itemVolume, int> d, SemiFunc.itemVolume key)
    {
        d.TryGetValue(key, out int n);
        d[key] = n + 1;
    }

    /// <summary>Distance between two slots of this size. 0 = not copied.</summary>
    private static float Spacing(SemiFunc.itemVolume type)
    {
        switch (type)
        {
            case SemiFunc.itemVolume.small: return 0.30f;
            case SemiFunc.itemVolume.upgrade: return 0.25f;
            case SemiFunc.itemVolume.power_crystal: return 0.25f;
            case SemiFunc.itemVolume.healthPack: return 0.30f;
            case SemiFunc.itemVolume.medium: return 0.45f;
            case SemiFunc.itemVolume.large: return 0.70f;
            case SemiFunc.itemVolume.large_high: return 0.60f;
            case SemiFunc.itemVolume.large_wide: return 0.90f;
            case SemiFunc.itemVolume.large_plus: return 1.10f;
            default: return 0f;
        }
    }

    private static bool CloneSlot(ShopManager shop, SemiFunc.itemVolume type)
    {
        float spacing = Spacing(type);
        if (spacing <= 0f)
        {
            return false;
        }

        var sources = new List<ItemVolume>();
        for (int i = 0; i < shop.itemVolumes.Count; i++)
        {
            if (shop.itemVolumes[i] && shop.itemVolumes[i].itemVolume == type)
            {
                sources.Add(shop.itemVolumes[i]);
            }
        }

        // Tries rings at 1, 2 and 3 spacings around each existing slot of the type, in eight
        // directions 45° apart from the slot's yaw. For a small slot, ring 2 lies 0.60 away.
        for (int ring = 1; ring <= 3; ring++)
        {
            for (int s = 0; s < sources.Count; s++)
            {
                Transform anchor = sources[s].transform;
                if (!Support(anchor.position, out float level))
                {
                    continue;
                }

                for (int dir = 0; dir < 8; dir++)
                {
                    Vector3 angles = anchor.eulerAngles + new Vector3(0f, dir * 45f, 0f);
                    Vector3 p = anchor.position + Quaternion.Euler(0f, angles.y, 0f) * Vector3.forward * (spacing * ring);

                    // Floor at the same height: enough room, not blocked, no clipping.
                    if (!Support(p, out float height) || Mathf.Abs(height - level) > 0.05f)
                    {
                        continue;
                    }
                    // A line just above the surface from anchor to candidate must not cross static
                    // geometry, so a new slot is never placed behind a wall.
                    if (Physics.Linecast(anchor.position + Vector3.up * 0.08f, p + Vector3.up * 0.08f,
                            Truck.StaticMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // The sphere sits half a spacing above the candidate with a radius of 0.35
                    // spacing. For a small slot that is 0.15 up with radius 0.105.
                    if (Physics.CheckSphere(p + Vector3.up * spacing * 0.5f, spacing * 0.35f,
                            Truck.SolidMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Checks every slot, including clones made earlier in this run, so new slots
                    // do not overlap.
                    if (TooClose(shop, p, spacing * 0.9f))
                    {
                        continue;
                    }

                    Clone(shop, sources[s], p);
                    return true;
                }
            }
        }

        // Only types with spacing up to 0.5 may stack: small, upgrade, power crystal, health pack
        // and medium.
        if (spacing > 0.5f)
        {
            return false;
        }

        // Small slots may be stacked when there is no room next to them.
        for (int s = 0; s < sources.Count; s++)
        {
            // Places the slot one spacing straight above the source. The line up to 1.5 spacings
            // checks headroom, and no surface check is made here.
            Vector3 p = sources[s].transform.position + Vector3.up * spacing;
            if (Physics.Linecast(sources[s].transform.position + Vector3.up * 0.05f,
                    p + Vector3.up * spacing * 0.5f, Truck.StaticMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            if (TooClose(shop, p, spacing * 0.9f))
            {
                continue;
            }
            Clone(shop, sources[s], p);
            return true;
        }
        return false;
    }

    private static bool Support(Vector3 p, out float height)
    {
        height = 0f;
        // Casts from 0.1 above the point down 0.8; height is the hit distance, not a world height.
        if (!Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit,
                0.8f, Truck.SolidMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        height = hit.distance;
        return true;
    }

    private static bool TooClose(ShopManager shop, Vector3 p, float distance)
    {
        for (int i = 0; i < shop.itemVolumes.Count; i++)
        {
            if (shop.itemVolumes[i] && (shop.itemVolumes[i].transform.position - p).sqrMagnitude < distance * distance)
            {
                return true;
            }
        }
        return false;
    }

    private static void Clone(ShopManager shop, ItemVolume source, Vector3 position)
    {
        // The copy keeps the source's rotation and parent. Adding it to itemVolumes makes later
        // counts, TooClose checks and source lists include it.
        ItemVolume clone = Object.Instantiate(source.gameObject, position, source.transform.rotation,
            source.transform.parent).GetComponent<ItemVolume>();
        clone.name = source.name + " (Terminal)";
        shop.itemVolumes.Add(clone);
    }
}
