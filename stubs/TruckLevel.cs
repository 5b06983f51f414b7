/*
 * Stand-in for the game's scenes: a plain truck level that the start and the tests load as a
 * level, the lobby or the shop, and a small made-up item catalogue. It is not the game's content.
 * The truck is 4 m wide (x) and 6 m long (z) with its floor at y 0, open at the back (z -3).
 */
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Builds the test world. Setup runs first in both Reset and Load, and only its first call does any
/// work. It creates the hidden manager object and one cube prefab per catalogue entry, each
/// registered in StatsManager.instance.itemDictionary. Load destroys every root object except
/// hidden ones, builds the truck, its slots, a player and a camera, and runs one frame before
/// LevelGenerator.Generated is set. It then fills the shop or starts the level. Reset empties the
/// scene and returns the run, purchases, spawned items and Photon player to a single-player start.
/// </summary>
public static class TruckLevel
{
    private static GameObject managers;
    private static int levels;

    /// <summary>Key, type, size, maxAmount, maxAmountInShop of each catalogue item.</summary>
    private static readonly (string key, SemiFunc.itemType type, SemiFunc.itemVolume volume, int max, int shop)[] catalogue =
    {
        ("Item Cart Medium", SemiFunc.itemType.cart, SemiFunc.itemVolume.large, 1, 1),
        ("Item Cart Small", SemiFunc.itemType.pocket_cart, SemiFunc.itemVolume.medium, 1, 1),
        ("Item Cart Laser", SemiFunc.itemType.cart_laser, SemiFunc.itemVolume.large_wide, 1, 1),
        ("Item Cart Cannon", SemiFunc.itemType.cart_cannon, SemiFunc.itemVolume.large_plus, 1, 1),
        ("Item Vehicle", SemiFunc.itemType.vehicle, SemiFunc.itemVolume.large_high, 1, 1),
        ("Item Drone Battery", SemiFunc.itemType.drone, SemiFunc.itemVolume.small, 1, 2),
        ("Item Orb Zero Gravity", SemiFunc.itemType.orb, SemiFunc.itemVolume.small, 1, 2),
        ("Item Grenade Explosive", SemiFunc.itemType.grenade, SemiFunc.itemVolume.small, 2, 3),
        ("Item Melee Sword", SemiFunc.itemType.melee, SemiFunc.itemVolume.medium, 1, 2),
        ("Item Gun Handgun", SemiFunc.itemType.gun, SemiFunc.itemVolume.medium, 1, 2),
        ("Item Mine Explosive", SemiFunc.itemType.mine, SemiFunc.itemVolume.small, 2, 3),
        ("Item Tracker", SemiFunc.itemType.tracker, SemiFunc.itemVolume.small, 1, 1),
        ("Item Walkie Box", SemiFunc.itemType.tracker, SemiFunc.itemVolume.small, 1, 1),
        ("Item Health Pack Small", SemiFunc.itemType.healthPack, SemiFunc.itemVolume.healthPack, 3, 3),
        ("Item Upgrade Map Player Count", SemiFunc.itemType.item_upgrade, SemiFunc.itemVolume.upgrade, 1, 2),
        ("Item Upgrade Player Health", SemiFunc.itemType.player_upgrade, SemiFunc.itemVolume.upgrade, 1, 3),
        ("Item Power Crystal", SemiFunc.itemType.power_crystal, SemiFunc.itemVolume.power_crystal, 2, 10),
    };

    /// <summary>Slots: size and floor position.</summary>
    private static readonly (SemiFunc.itemVolume volume, float x, float z)[] slots =
    {
        (SemiFunc.itemVolume.small, 0.3f, 2.5f), (SemiFunc.itemVolume.small, 0.7f, 2.5f), (SemiFunc.itemVolume.small, 1.1f, 2.5f),
        (SemiFunc.itemVolume.medium, 1.5f, 2.5f), (SemiFunc.itemVolume.medium, 1.5f, 1.9f),
        (SemiFunc.itemVolume.upgrade, -0.3f, 2.5f), (SemiFunc.itemVolume.upgrade, -0.7f, 2.5f),
        (SemiFunc.itemVolume.healthPack, -1.1f, 2.5f), (SemiFunc.itemVolume.power_crystal, -1.5f, 2.5f),
        (SemiFunc.itemVolume.large, 1.3f, 0.9f), (SemiFunc.itemVolume.large_wide, 1.3f, -0.6f),
    };

    /// <summary>Makes the managers that outlive every scene and the catalogue; once per process.</summary>
    public static void Setup()
    {
        if (managers) return;
        managers = new GameObject("Managers") { hideFlags = HideFlags.HideAndDontSave };
        foreach (var type in new[] { typeof(RunManager), typeof(GameManager), typeof(StatsManager), typeof(ItemManager),
                     typeof(ShopManager), typeof(MenuManager), typeof(InputManager), typeof(GameDirector) })
            managers.AddComponent(type);
        var radio = Prefab(new Item { name = "Item Walkie Talkie", itemName = "Walkie Talkie", itemType = SemiFunc.itemType.tracker });
        radio.AddComponent<ItemWalkieTalkie>();
        foreach (var c in catalogue)
        {
            var item = new Item { name = c.key, itemName = c.key.Substring(5), itemType = c.type, itemVolume = c.volume,
                maxAmount = c.max, maxAmountInShop = c.shop, physicalItem = c.type != SemiFunc.itemType.player_upgrade };
            var prefab = Prefab(item);
            if (c.type == SemiFunc.itemType.cart || c.type == SemiFunc.itemType.pocket_cart)
            {
                prefab.layer = LayerMask.NameToLayer("PhysGrabObjectCart");
                var collider = prefab.GetComponent<BoxCollider>();
                collider.center = new Vector3(0f, -0.3f, 0f);
                collider.size = c.type == SemiFunc.itemType.cart ? new Vector3(1f, 0.1f, 1.4f) : new Vector3(0.5f, 0.1f, 0.6f);
                var cavity = new GameObject("Cavity");
                cavity.transform.SetParent(prefab.transform, false);
                cavity.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                cavity.transform.localScale = c.type == SemiFunc.itemType.cart ? new Vector3(0.9f, 0.6f, 1.3f) : new Vector3(0.4f, 0.3f, 0.5f);
                GameObject.all.Remove(cavity);
                var cart = prefab.AddComponent<PhysGrabCart>();
                cart.isSmallCart = c.type == SemiFunc.itemType.pocket_cart;
                typeof(PhysGrabCart).GetField("inCart", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(cart, cavity.transform);
            }
            if (c.type == SemiFunc.itemType.gun || c.type == SemiFunc.itemType.melee || c.type == SemiFunc.itemType.grenade
                || c.type == SemiFunc.itemType.mine) prefab.AddComponent<ItemEquippable>();
            if (c.type == SemiFunc.itemType.gun || c.type == SemiFunc.itemType.drone || c.type == SemiFunc.itemType.cart_laser)
                prefab.AddComponent<ItemBattery>();
            if (c.type == SemiFunc.itemType.vehicle) prefab.AddComponent<ItemVehicle>();
            if (c.key == "Item Walkie Box") prefab.AddComponent<ItemWalkieBox>().radio = radio;
            StatsManager.instance.itemDictionary[c.key] = item;
        }
    }

    private static GameObject Prefab(Item item)
    {
        var prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prefab.name = item.name;
        prefab.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
        prefab.layer = LayerMask.NameToLayer("PhysGrabObject");
        prefab.AddComponent<ItemAttributes>().item = item;
        prefab.AddComponent<PhysGrabObject>();
        GameObject.all.Remove(prefab);
        item.prefab = prefab;
        return prefab;
    }

    /// <summary>Back to a fresh run: single player, nothing bought, no scene.</summary>
    public static void Reset()
    {
        Setup();
        Clear();
        LevelGenerator.Instance = null;
        RunManager.instance.levelCurrent = null;
        RunManager.instance.levelsCompleted = levels = 0;
        GameManager.instance.gameMode = 0;
        StatsManager.instance.itemsPurchased.Clear();
        ItemManager.instance.spawnedItems.Clear();
        SemiFunc.TextInputActive = false;
        Photon.Pun.PhotonNetwork.LocalPlayer = Photon.Pun.PhotonNetwork.MasterClient = new Photon.Realtime.Player(1);
        REPOLib.Modules.NetworkedEvent.Without.Clear();
        Photon.Pun.PhotonNetwork.CurrentRoom = new Photon.Realtime.Room();
    }

    private static void Clear()
    {
        foreach (var go in GameObject.all.Where(g => g.transform.parent == null && g.hideFlags != HideFlags.HideAndDontSave).ToList())
            Object.DestroyImmediate(go);
    }

    /// <summary>Loads the truck as "level", "lobby" or "shop" and runs the game's spawn for it.</summary>
    public static void Load(string kind)
    {
        Setup();
        Clear();
        var run = RunManager.instance;
        run.levelCurrent = kind == "lobby" ? run.levelLobby : kind == "shop" ? run.levelShop : new Level { name = "Level " + (levels + 1) };
        if (kind == "level") run.levelsCompleted = levels++;
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(30f, 1f, 30f));
        Box("Wall Left", new Vector3(-2f, 1.3f, 0f), new Vector3(0.2f, 2.6f, 6.2f));
        Box("Wall Right", new Vector3(2f, 1.3f, 0f), new Vector3(0.2f, 2.6f, 6.2f));
        Box("Wall Front", new Vector3(0f, 1.3f, 3f), new Vector3(4.2f, 2.6f, 0.2f));
        var door = new GameObject("Truck Door").AddComponent<TruckDoor>();
        door.transform.position = new Vector3(0f, 1.3f, -3f);
        door.doorMesh = Box("Door Mesh", new Vector3(0f, 2.4f, -3f), new Vector3(3.8f, 0.4f, 0.1f)).transform;
        door.doorMesh.SetParent(door.transform, true);
        var screen = new GameObject("Truck Screen").AddComponent<TruckScreenText>();
        screen.transform.position = new Vector3(0f, 1.7f, 2.88f);
        screen.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        screen.textMesh = screen.gameObject.AddComponent<TextMeshPro>();
        screen.textMesh.font = new TMP_FontAsset { name = "Truck Font" };
        screen.textMesh.text = kind.ToUpperInvariant();
        TruckScreenText.instance = screen;
        TruckSafetySpawnPoint.instance = new GameObject("Safety Spawn").AddComponent<TruckSafetySpawnPoint>();
        ChargingStation.instance = new GameObject("Charging Station").AddComponent<ChargingStation>();
        ChargingStation.instance.transform.position = new Vector3(-1.85f, 1f, 1.5f);
        new GameObject("Truck Healer").AddComponent<TruckHealer>().transform.position = new Vector3(1.85f, 1f, 1.5f);
        var room = Box("Truck Room", new Vector3(0f, 1.3f, 0f), new Vector3(4f, 2.6f, 6f));
        room.layer = LayerMask.NameToLayer("RoomVolume");
        room.GetComponent<BoxCollider>().isTrigger = true;
        room.AddComponent<RoomVolume>().Truck = true;
        foreach (var s in slots)
        {
            var slot = new GameObject("Slot " + s.volume).AddComponent<ItemVolume>();
            slot.itemVolume = s.volume;
            slot.transform.position = new Vector3(s.x, 0.05f, s.z);
        }
        var player = Box("Player", new Vector3(0f, 0.9f, -1f), new Vector3(0.5f, 1.8f, 0.5f));
        player.layer = LayerMask.NameToLayer("Player");
        player.AddComponent<PlayerAvatar>();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.6f, -1f);
        GameDirector.instance.MainCamera = camera;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        LevelGenerator.Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        LevelGenerator.Instance.Level = run.levelCurrent;
        // One frame while the level is still generating, as in the game, before anything spawns.
        PlayerLoop.Frame();
        LevelGenerator.Instance.Generated = true;
        if (kind == "shop") ShopManager.instance.ShopFill();
        else ItemManager.instance.LevelStart();
    }

    private static GameObject Box(string name, Vector3 position, Vector3 size)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.position = position;
        box.transform.localScale = size;
        return box;
    }

    /// <summary>Moves the player and puts the camera at its eye height, looking along +z turned by yaw.</summary>
    public static void MovePlayer(Vector3 position, float yaw)
    {
        PlayerAvatar.instance.transform.position = position + Vector3.up * 0.9f;
        var camera = GameDirector.instance.MainCamera;
        camera.transform.position = position + Vector3.up * 1.6f;
        camera.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }
}
