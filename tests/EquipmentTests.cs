/*
 * Checks how bought equipment turns into live objects: which pieces are stocked at level start,
 * the delayed fill-up, spawning and storing from the terminal panel, and the start selection it
 * saves. Each test buys items with typed commands, sets plugin settings directly, runs a level,
 * lobby or shop command and then checks either ItemManager.purchasedItems or the live
 * ItemAttributes objects and the footer message. The Game constructor resets settings, the loadout
 * and the panel before each test, so anything not set here runs at its default.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using TruckItemTerminal;
using UnityEngine;
using Xunit;

public class EquipmentTests : Game
{
    /// <summary>
    /// Counts what the level start chose to stock, read from the purchased list by asset name, not
    /// what exists in the scene.
    /// </summary>
    private static int Purchased(string key) => ItemManager.instance.purchasedItems.Count(i => i.name == key);

    /// <summary>
    /// Collects the live objects of one item; FindObjectsByType runs unsorted here, so [0] and [1]
    /// are just two of the pieces, not a stable order.
    /// </summary>
    private static List<GameObject> Of(string key) =>
        Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Where(a => a.item.name == key).Select(a => a.gameObject).ToList();

    [Fact]
    public void Level_start_stock_ignores_the_cap_follows_the_start_selection_and_the_area()
    {
        // Three grenades, two mines, one crystal and one cart are bought.
        Run("buy Item Grenade Explosive 3", "buy Item Mine Explosive 2", "buy Item Power Crystal 1", "buy Item Cart Medium 1");
        // The start selection caps mines at 1; the other items have no entry and stock all they
        // own.
        Plugin.Loadout.Set("Item Mine Explosive", 1);
        Run("level");
        // In a level: all 3 grenades despite the game's cap, 1 mine from the selection, no crystal
        // and 1 cart.
        Assert.Equal(new[] { 3, 1, 0, 1 }, new[] { Purchased("Item Grenade Explosive"), Purchased("Item Mine Explosive"),
            Purchased("Item Power Crystal"), Purchased("Item Cart Medium") });
        // In the lobby the area rule flips: the crystal is stocked and the cart is not.
        Run("lobby");
        Assert.Equal(1, Purchased("Item Power Crystal"));
        Assert.Equal(0, Purchased("Item Cart Medium"));
    }

    [Fact]
    public void Level_start_stock_keeps_the_cap_when_the_limit_stays_and_fits_free_slots_beside_the_other_limit_plugin()
    {
        Run("buy Item Grenade Explosive 3", "buy Item Mine Explosive 2");
        // With RemoveLimit off the game's own cap applies and leaves 2 of the 3 grenades.
        Plugin.RemoveLimit.Value = false;
        Run("level");
        Assert.Equal(2, Purchased("Item Grenade Explosive"));

        Plugin.RemoveLimit.Value = true;
        // Start is a private instance method; calling it again reruns the plugin's startup check,
        // which reads Chainloader.PluginInfos.
        var plugin = Chainloader.PluginInfos[Plugin.Guid].Instance;
        var start = typeof(Plugin).GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // An empty PluginInfo under that GUID is enough for the plugin to treat the other limit
        // plugin as loaded.
        Chainloader.PluginInfos["HeroHanex.NoItemSpawnLimit"] = new BepInEx.PluginInfo();
        try
        {
            start.Invoke(plugin, null);
            Run("level");
            Assert.Contains("NoItemSpawnLimit ist ebenfalls aktiv", Log.ToString());
            // Three small slots: the three grenades take them all, no mine is left a slot.
            Assert.Equal(3, Purchased("Item Grenade Explosive"));
            Assert.Equal(0, Purchased("Item Mine Explosive"));
        }
        finally
        {
            // The Game constructor does not undo this entry, so it is removed and Start run again
            // so later tests see the plugin alone.
            Chainloader.PluginInfos.Remove("HeroHanex.NoItemSpawnLimit");
            start.Invoke(plugin, null);
        }
    }

    [Fact]
    public void Fill_up_spawns_the_missing_pieces_carts_first_and_the_rest_into_a_cart()
    {
        // Two carts, five grenades and a vehicle are bought; "wait 3" gives the fill-up time to
        // run.
        Run("buy Item Cart Medium 2", "buy Item Grenade Explosive 5", "buy Item Vehicle 1", "level", "wait 3");
        Assert.Contains("3 Items ohne Regalplatz werden nachgeliefert.", Log.ToString());
        Assert.Equal(2, Count("Item Cart Medium"));
        Assert.Equal(5, Count("Item Grenade Explosive"));
        // The vehicle is bought but never appears live.
        Assert.Equal(0, Count("Item Vehicle"));
        var carts = Of("Item Cart Medium");
        // A grenade counts as inside a cart when it lies within 0.5 in x and 0.7 in z of a cart's
        // centre and more than 0.3 above it; exactly two of the five land that way.
        Assert.Equal(2, Of("Item Grenade Explosive").Count(g => carts.Any(c =>
            Mathf.Abs(g.transform.position.x - c.transform.position.x) < 0.5f && Mathf.Abs(g.transform.position.z - c.transform.position.z) < 0.7f
            && g.transform.position.y > c.transform.position.y + 0.3f)));
    }

    [Fact]
    public void Fill_up_follows_the_start_selection_and_skips_carts_in_the_lobby()
    {
        Run("buy Item Cart Medium 2", "buy Item Grenade Explosive 5");
        // Selection 4 of 5 grenades; in the lobby the fill-up spawns those 4 and no carts.
        Plugin.Loadout.Set("Item Grenade Explosive", 4);
        Run("lobby", "wait 3");
        Assert.Equal(4, Count("Item Grenade Explosive"));
        Assert.Equal(0, Count("Item Cart Medium"));
    }

    [Fact]
    public void Walkie_box_and_its_radios_are_one_piece_and_stored_together()
    {
        Run("buy Item Walkie Box 1", "buy Item Grenade Explosive 3");
        OpenIn("level");
        Assert.Equal(2, Count("Item Walkie Talkie"));
        // The box and three grenades make 4; its two radios are not counted as pieces of their
        // own.
        Assert.Equal("4 / 4 deployed", Labels().First(l => l.EndsWith("deployed")));
        Run("click Store all", "wait 0.1");
        // The whole set is stored as one piece, and afterwards not even the radios are left live.
        Assert.Equal("4 items stored", Message());
        Assert.Empty(Live());
    }

    [Fact]
    public void Walkie_set_stays_whole_when_one_radio_is_in_use()
    {
        Run("buy Item Walkie Box 1");
        OpenIn("level");
        // Marking one radio as in use holds back the whole set.
        Object.FindFirstObjectByType<ItemWalkieTalkie>().someoneInThisWalkie = true;
        Run("click Store all", "wait 0.1");
        // Only 1 piece is reported as staying out, though the box and both radios, three objects,
        // remain live.
        Assert.Equal("1 stayed out: held, equipped or loaded", Message());
        Assert.Equal(3, Live().Length);
    }

    [Fact]
    public void Spawn_row_plus_shift_plus_and_spawn_all()
    {
        Run("buy Item Grenade Explosive 3");
        // Selection 0, so the level starts with no grenade out.
        Plugin.Loadout.Set("Item Grenade Explosive", 0);
        OpenIn("level");
        Assert.Equal(0, Count("Item Grenade Explosive"));
        Run("click + 1");
        Assert.Equal("1 item spawning", Message());
        // With Shift held the row's plus spawns every piece still in storage, here the other 2.
        Run("hold LeftShift", "click + 1", "release LeftShift");
        Assert.Equal("2 items spawning", Message());
        // After the spawns finish, "Spawn all" finds nothing left and all 3 grenades are live.
        Run("wait 1", "click Spawn all");
        Assert.Equal("Nothing left for that", Message());
        Assert.Equal(3, Count("Item Grenade Explosive"));
    }

    [Fact]
    public void Spawn_and_store_need_a_level_or_the_lobby()
    {
        Run("buy Item Grenade Explosive 3", "shop");
        // Handle answers a pair of message and number; in the shop both spawning and storing
        // answer WrongPlace with 0.
        Assert.Equal(new[] { Msg.WrongPlace, 0 }, Host.Handle(Op.Live, "Item Grenade Explosive", 1));
        Assert.Equal(new[] { Msg.WrongPlace, 0 }, Host.Handle(Op.StowAll, null, 0));
    }

    [Fact]
    public void Store_row_minus_and_store_all_save_the_battery_and_free_the_name()
    {
        Run("buy Item Gun Handgun 2", "buy Item Grenade Explosive 2");
        OpenIn("level");
        var gun = Of("Item Gun Handgun")[0].GetComponent<ItemAttributes>();
        // Reads the gun's private instance name and StatsManager's private list of taken names
        // before storing.
        var name = Priv.Get<string>(Priv.InstanceName, gun);
        var taken = Priv.Get<List<string>>(Priv.TakenNames, StatsManager.instance);
        // Shift with the minus button stores every piece of that row, here both handguns.
        Run("hold LeftShift", "click - 3", "release LeftShift", "wait 0.1");
        Assert.Equal("2 items stored", Message());
        Assert.Equal(0, Count("Item Gun Handgun"));
        // The battery entry is kept after storing, and the stored gun's name leaves the taken list
        // so it can be given out again.
        Assert.True(StatsManager.instance.batteryCharge.ContainsKey("Item Gun Handgun"));
        Assert.DoesNotContain(name, taken);
        // A plain minus stores a single piece, leaving 1 of 2 grenades.
        Run("click - 1", "wait 0.1");
        Assert.Equal("1 item stored", Message());
        Assert.Equal(1, Count("Item Grenade Explosive"));
    }

    [Fact]
    public void Store_leaves_held_equipped_and_loaded_pieces_out()
    {
        Run("buy Item Gun Handgun 2", "buy Item Grenade Explosive 1", "buy Item Cart Medium 1");
        OpenIn("level");
        // One gun is equipped, the other grabbed by the player.
        Of("Item Gun Handgun")[0].GetComponent<ItemEquippable>().isEquipped = true;
        Of("Item Gun Handgun")[1].GetComponent<PhysGrabObject>().playerGrabbing.Add(PlayerAvatar.instance);
        var cart = Of("Item Cart Medium")[0];
        // Placing the grenade 0.2 above the cart makes the cart count as loaded.
        Of("Item Grenade Explosive")[0].transform.position = cart.transform.position + Vector3.up * 0.2f;
        // The grenade in the cart goes first, so the cart is empty when its turn comes.
        Run("click Store all", "wait 0.1");
        // Only the two guns stay out; the grenade and then the emptied cart are stored.
        Assert.Equal("2 stayed out: held, equipped or loaded", Message());
        Assert.Equal(new[] { "Item Gun Handgun", "Item Gun Handgun" }, Live());
    }

    [Fact]
    public void Start_selection_buttons_write_the_setting_and_the_next_level_follows()
    {
        Run("buy Item Gun Handgun 2");
        OpenIn("level");
        // A minus in the row lowers the start selection to 1 and writes it to the config file at
        // once.
        Run("click - 2");
        Assert.Contains("Startauswahl = Item Gun Handgun=1", System.IO.File.ReadAllText(ConfigFile));
        Run("click Start: none");
        Assert.Equal("Start selection saved", Message());
        Run("level", "wait 3");
        Assert.Equal(0, Count("Item Gun Handgun"));
        // The panel is reopened, and "Start = as now" takes the live count, 0 after the empty
        // start, as the selection.
        Run("look terminal", "key F", "wait 0.1", "click Start = as now");
        Assert.Equal(0, Plugin.Loadout.Get("Item Gun Handgun"));
        // "Start: all" makes the next level stock both handguns again.
        Run("click Start: all", "level", "wait 3");
        Assert.Equal(2, Count("Item Gun Handgun"));
    }

    [Fact]
    public void Start_selection_of_an_item_not_owned_gives_code_3()
    {
        Run("level");
        // With nothing bought, a start selection request answers Nothing and 0.
        Assert.Equal(new[] { Msg.Nothing, 0 }, Host.Handle(Op.Target, "Item Gun Handgun", 1));
    }

    [Fact]
    public void Drop_button_switches_to_the_truck_floor_and_the_next_fill_up_follows()
    {
        Run("buy Item Cart Medium 1", "buy Item Grenade Explosive 5");
        OpenIn("level");
        // The drop button shows the current target and switches it, turning PreferCart off.
        Run("click Drop: C.A.R.T.", "wait 0.1");
        Assert.False(Plugin.PreferCart.Value);
        Assert.Contains("Drop: truck floor", Labels());
        Run("level", "wait 3");
        // After the switch every filled-up grenade lies below 0.4, on the truck floor rather than
        // in a cart.
        Assert.All(Of("Item Grenade Explosive"), g => Assert.True(g.transform.position.y < 0.4f));
    }
}
