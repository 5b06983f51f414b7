/*
 * Stand-in for the game's own types (global namespace): the managers, items and truck parts that
 * the plugin reads, with the level-start spawn and the shop fill they run, and TruckLevel, a plain
 * truck level with a small made-up item catalogue that the start and the tests load. It is not the
 * game; it holds only what the plugin calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, cart_laser, vehicle, cart_cannon }
    public enum itemVolume { small, medium, large, large_wide, large_high, large_plus, upgrade, healthPack, power_crystal }

    /// <summary>Each hold and sound call by name, with the time it was last made.</summary>
    public static readonly Dictionary<string, float> Calls = new Dictionary<string, float>();
    public static bool TextInputActive;

    public static bool IsMultiplayer() => GameManager.instance && GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance.levelCurrent != null && !RunIsLobby() && !RunIsShop();
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == RunManager.instance.levelLobby;
    public static bool RunIsShop() => RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    public static int StatGetItemsPurchased(string itemName) =>
        StatsManager.instance.itemsPurchased.TryGetValue(itemName, out var n) ? n : 0;
    public static bool NoTextInputsActive() => !TextInputActive;
    /// <summary>
    /// In the game these calls act on player input, the cursor or the menu; here each only records
    /// the time it was called in Calls.
    /// </summary>
    public static void InputDisableMovement() => Note("InputDisableMovement");
    public static void InputDisableAiming() => Note("InputDisableAiming");
    public static void CursorUnlock(float time) => Note("CursorUnlock");
    internal static void Note(string call) => Calls[call] = Time.time;
}

public class Level : ScriptableObject { }

public class LocalizedItemName : ScriptableObject
{
    public string text;
    public string GetLocalizedString() => text;
}

public class Item : ScriptableObject
{
    public string itemName;
    public LocalizedItemName itemNameLocalized;
    public bool physicalItem = true, disabled;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public int maxAmount, maxAmountInShop;
    public Quaternion spawnRotationOffset = Quaternion.identity;
    public GameObject prefab;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent, levelLobby = new Level { name = "Lobby" }, levelShop = new Level { name = "Shop" };
    public int levelsCompleted;
    private void Awake() => instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 single player, 1 multiplayer.</summary>
    public int gameMode;
    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, float> batteryCharge = new Dictionary<string, float>();
    private List<string> takenItemNames = new List<string>();
    private void Awake() => instance = this;

    internal string TakeName(string itemName)
    {
        var n = 1;
        while (takenItemNames.Contains(itemName + "/" + n)) n++;
        takenItemNames.Add(itemName + "/" + n);
        return itemName + "/" + n;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();
    public List<Item> purchasedItems = new List<Item>();
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    private void Awake() => instance = this;

    /// <summary>Each purchased item up to its maxAmount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        foreach (var pair in StatsManager.instance.itemsPurchased)
            if (StatsManager.instance.itemDictionary.TryGetValue(pair.Key, out var item))
                for (var i = 0; i < Mathf.Min(pair.Value, item.maxAmount); i++) purchasedItems.Add(item);
    }

    /// <summary>Spawns each purchased item onto a free slot of its size; one without a slot is left out.</summary>
    internal void LevelStart()
    {
        spawnedItems.Clear();
        itemVolumes = Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.None).ToList();
        GetPurchasedItems();
        var free = new List<ItemVolume>(itemVolumes);
        foreach (var item in purchasedItems)
        {
            var slot = free.FirstOrDefault(v => v.itemVolume == item.itemVolume);
            if (slot == null) continue;
            free.Remove(slot);
            Items.SpawnItem(item, slot.transform.position, slot.transform.rotation * item.spawnRotationOffset);
        }
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int itemSpawnTargetAmount = 8, itemConsumablesAmount, itemUpgradesAmount = 3, itemHealthPacksAmount = 2;
    public List<Item> potentialItems = new List<Item>(), potentialItemConsumables = new List<Item>(),
        potentialItemUpgrades = new List<Item>(), potentialItemHealthPacks = new List<Item>();
    public Dictionary<string, List<Item>> potentialSecretItems = new Dictionary<string, List<Item>>();
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    private void Awake() => instance = this;

    /// <summary>Each enabled item's shop limit less what was bought, into the pool of its kind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        foreach (var pool in new[] { potentialItems, potentialItemConsumables, potentialItemUpgrades, potentialItemHealthPacks }) pool.Clear();
        foreach (var pair in StatsManager.instance.itemDictionary)
        {
            var item = pair.Value;
            if (item.disabled) continue;
            var pool = item.itemType == SemiFunc.itemType.power_crystal ? potentialItemConsumables
                : item.itemType == SemiFunc.itemType.item_upgrade || item.itemType == SemiFunc.itemType.player_upgrade ? potentialItemUpgrades
                : item.itemType == SemiFunc.itemType.healthPack ? potentialItemHealthPacks : potentialItems;
            for (var i = SemiFunc.StatGetItemsPurchased(pair.Key); i < item.maxAmountInShop; i++) pool.Add(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemVolumesInScene() =>
        itemVolumes = Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.None).ToList();

    /// <summary>Fills the shelves: from the end of each pool up to its quota, each onto a free slot of its size.</summary>
    internal void ShopFill()
    {
        itemConsumablesAmount = Random.Range(4, 6);
        GetAllItemsFromStatsManager();
        GetAllItemVolumesInScene();
        var free = new List<ItemVolume>(itemVolumes);
        Fill(potentialItems, itemSpawnTargetAmount, free);
        Fill(potentialItemConsumables, itemConsumablesAmount, free);
        Fill(potentialItemUpgrades, itemUpgradesAmount, free);
        Fill(potentialItemHealthPacks, itemHealthPacksAmount, free);
    }

    private static void Fill(List<Item> pool, int quota, List<ItemVolume> free)
    {
        var spawned = 0;
        for (var i = pool.Count - 1; i >= 0 && spawned < quota; i--)
        {
            var slot = free.FirstOrDefault(v => v && v.itemVolume == pool[i].itemVolume);
            if (slot == null) continue;
            free.Remove(slot);
            Items.SpawnItem(pool[i], slot.transform.position, slot.transform.rotation);
            spawned++;
        }
    }
}

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    private string instanceName;

    private void Start()
    {
        instanceName = StatsManager.instance.TakeName(item.name);
        ItemManager.instance.spawnedItems.Add(this);
    }

    private void OnDestroy() => ItemManager.instance?.spawnedItems.Remove(this);
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    private bool isDisabled;
    private void Awake() => instance = this;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>();
    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
    private Transform inCart;
    private List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();

    /// <summary>Lists the objects standing in the cavity, up to half a metre over its rim.</summary>
    private void Update()
    {
        itemsInCart.Clear();
        var s = inCart.lossyScale * 0.5f;
        foreach (var o in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            var p = Quaternion.Inverse(inCart.rotation) * (o.transform.position - inCart.position);
            if (o.gameObject != gameObject && Mathf.Abs(p.x) <= s.x && Mathf.Abs(p.z) <= s.z && p.y >= -s.y && p.y <= s.y + 0.5f)
                itemsInCart.Add(o);
        }
    }
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    private bool isEquipping;
    public bool IsEquipped() => isEquipped;
}

public class ItemVehicle : MonoBehaviour
{
    private bool hasAnySeatedPlayerCached;
}

public class ItemWalkieTalkie : MonoBehaviour
{
    public bool someoneInThisWalkie, walkiesBeingUsed;
}

public class ItemWalkieBox : MonoBehaviour
{
    public GameObject radio;

    private void Start()
    {
        if (SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby()) OutOfStore();
    }

    /// <summary>Unpacks the two radios beside the box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OutOfStore()
    {
        for (var i = 0; i < 2; i++)
            Instantiate(radio, transform.position + transform.right * (0.3f * (i * 2 - 1)), transform.rotation, null);
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;

    private void SaveBatteryCharge()
    {
        var a = GetComponent<ItemAttributes>();
        StatsManager.instance.batteryCharge[a.item.name] = batteryLife;
    }
}

public class MenuPage : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Tick }
    public static MenuManager instance;
    private MenuPage currentMenuPage;
    private void Awake() => instance = this;
    /// <summary>
    /// In the game these play menu sounds; here each only records its call.
    /// </summary>
    public void MenuEffectPopUpOpen() => SemiFunc.Note("MenuEffectPopUpOpen");
    public void MenuEffectPopUpClose() => SemiFunc.Note("MenuEffectPopUpClose");
    public void MenuEffectClick(MenuClickEffectType type, MenuPage page, float pitch, float volume) => SemiFunc.Note("MenuEffectClick");
}

public enum InputKey { Esc, Mouse0 }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Disables nothing here: only the time of the call is recorded, unlike the game, which blocks
    /// controls.
    /// </summary>
    public void DisableControlsExcept(float time, List<InputKey> except) => SemiFunc.Note("DisableControlsExcept");
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState;
    public Camera MainCamera;
    private void Awake() => instance = this;
    public void SetDisableEscMenu(float time) => SemiFunc.Note("SetDisableEscMenu");
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public TextMeshPro textMesh;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
}

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
}

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;
    private void Awake() => instance = this;
}

public class TruckDoor : MonoBehaviour
{
    public Transform doorMesh;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}
