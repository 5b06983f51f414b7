/*
 * Tests the terminal panel through the labels it draws: row order and totals, tab filtering,
 * scrolling, footer states, the shop page steppers and error handling in Update and OnGUI.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TruckItemTerminal;
using UnityEngine;
using Xunit;

public class PanelTests : Game
{
    /// <summary>
    /// Keeps only labels equal to an item's display name, giving the visible rows top to bottom.
    /// </summary>
    private static string[] Names() =>
        Labels().Where(l => StatsManager.instance.itemDictionary.Values.Any(i => i.itemName == l)).ToArray();

    [Fact]
    public void Equipment_list_sorts_rows_sums_totals_and_filters_by_tab()
    {
        // With nothing bought the list shows only its empty text.
        Run("level", "wait 1", "look terminal", "key F", "wait 0.1");
        Assert.Contains("Nothing bought yet.", Labels());
        Run("buy Item Health Pack Small 1", "buy Item Gun Handgun 1", "buy Item Grenade Explosive 2", "buy Item Cart Medium 1");
        Plugin.Loadout.Set("Item Grenade Explosive", 1);
        OpenIn("level");
        // Rows are sorted by display name whatever order the items were bought in.
        Assert.Equal(new[] { "Cart Medium", "Grenade Explosive", "Gun Handgun", "Health Pack Small" }, Names());
        // Five pieces are bought and four are out, since the selection holds one grenade back; the
        // total stays the same under a tab filter.
        Assert.Contains("4 / 5 deployed", Labels());
        Run("click Weapons");
        Assert.Equal(new[] { "Grenade Explosive", "Gun Handgun" }, Names());
        Assert.Contains("4 / 5 deployed", Labels());
        Run("click Healing");
        Assert.Equal(new[] { "Health Pack Small" }, Names());
    }

    [Fact]
    public void Equipment_list_scrolls_by_wheel_and_by_dragging_the_bar()
    {
        // Marks every item as bought once so the list overflows.
        foreach (var key in StatsManager.instance.itemDictionary.Keys) StatsManager.instance.itemsPurchased[key] = 1;
        OpenIn("level");
        var top = Names();
        Assert.Equal(14, top.Length);
        // A wheel step of -3 scrolls the list down.
        Run("wheel -3");
        var bottom = Names();
        Assert.NotEqual(top[0], bottom[0]);

        // The bar is the 10 units at the list's right edge, 20 to 30 units right of the "X" button's left edge.
        var x = GUI.Labels.First(l => l.Value == "X").Key;
        // The "X" label is 30 units wide, so its width gives the panel's scale.
        var scale = x.width / 30f;
        var input = BepInEx.UnityInput.State;
        // GUI y counts from the top and mouse y from the bottom, hence Screen.height minus the GUI
        // y; pressing near the bar's top leaves the list at the top.
        input.mousePosition = new Vector3(x.x + 25f * scale, UnityEngine.Screen.height - (x.y + 110f * scale), 0f);
        input.MouseDown = input.MouseHeld = true;
        PlayerLoop.Frame();
        Assert.Equal(top, Names());
        // Dragging down to 520 units shows the same rows as the wheel did.
        input.mousePosition = new Vector3(x.x + 25f * scale, UnityEngine.Screen.height - (x.y + 520f * scale), 0f);
        PlayerLoop.Frame();
        Assert.Equal(bottom, Names());
    }

    [Fact]
    public void Footer_shows_the_queue_and_a_client_without_answer_sees_loading_then_no_answer()
    {
        Run("buy Item Grenade Explosive 8");
        Plugin.Loadout.Set("Item Grenade Explosive", 0);
        // A 1 s spawn delay keeps the queue visible.
        Plugin.SpawnDelay.Value = 1f;
        OpenIn("level");
        Assert.Contains("Shift + click: all at once", Labels());
        Run("click Spawn all", "wait 4.2");
        // After 4.2 s between 1 and 4 of the 8 grenades are still queued, allowing for frame
        // timing.
        Assert.Contains(Labels(), l => Regex.IsMatch(l, "^[1-4] items queued$"));

        Run("host", "level", "wait 1", "client", "look terminal");
        // Listing actor 1 in Without keeps the host's answer from arriving, so the client first
        // shows loading, then the no-answer text.
        REPOLib.Modules.NetworkedEvent.Without.Add(1);
        Run("key F", "wait 0.1");
        Assert.Contains("Loading …", Labels());
        Run("wait 4");
        Assert.Contains("No answer from the host. Does the host have the mod?", Labels());
    }

    [Fact]
    public void Shop_page_steps_limits_and_quotas_within_their_ranges_and_writes_the_config()
    {
        const string grenade = "Item Grenade Explosive";
        OpenIn("shop");
        // From unset, the grenade's row plus sets its limit to 4 and the minus removes the entry
        // again.
        Run("click Weapons", "click + 6");
        Assert.Equal(4, Plugin.ShopLimits.Get(grenade));
        Run("click - 6");
        Assert.Equal(0, Plugin.ShopLimits.Count);
        Run("hold LeftShift", "click + 6");
        // With Shift the steps are larger: 8, then two minus clicks stop at 0.
        Assert.Equal(8, Plugin.ShopLimits.Get(grenade));
        Run("click - 6", "click - 6");
        Assert.Equal(0, Plugin.ShopLimits.Get(grenade));
        Plugin.ShopLimits.Set(grenade, 97);
        Run("click + 6", "release LeftShift");
        // From 97 a Shift plus stops at 99.
        Assert.Equal(99, Plugin.ShopLimits.Get(grenade));
        Run("click Reset");
        Assert.Equal(-1, Plugin.ShopLimits.Get(grenade));

        // A plus on the first quota row sets QuotaItems to 9.
        Run("click + 1");
        Assert.Equal(9, Plugin.QuotaItems.Value);
        Plugin.QuotaUpgrades.Value = 58;
        Run("hold LeftShift", "click - 2", "click + 3", "release LeftShift");
        // With Shift, crystals stop at 0 and upgrades at 60 starting from 58.
        Assert.Equal(new[] { 0, 60 }, new[] { Plugin.QuotaCrystals.Value, Plugin.QuotaUpgrades.Value });
        Run("click Reset");
        Assert.Equal(-1, Plugin.QuotaItems.Value);
        Plugin.ShopLimits.Set(grenade, 5);
        // Toggle buttons are labelled with their current value; clicking switches both off.
        Run("click Owned items count: yes", "click Prefer raised items: yes");
        var config = System.IO.File.ReadAllText(ConfigFile);
        foreach (var line in new[] { "PlaetzeKristalle = 0", "PlaetzeUpgrades = 60", "BesitzAnrechnen = false", "ErhoehteItemsBevorzugen = false", "Limits = Item Grenade Explosive=5" })
            Assert.Contains(line, config);

        // "Reset everything" puts all quotas back to -1, clears the limits and writes owned
        // counting back as true.
        Run("click Reset everything");
        Assert.Equal(new[] { -1, -1, -1, -1, 0 }, new[] { Plugin.QuotaItems.Value, Plugin.QuotaCrystals.Value, Plugin.QuotaUpgrades.Value,
            Plugin.QuotaHealth.Value, Plugin.ShopLimits.Count });
        Assert.Contains("BesitzAnrechnen = true", System.IO.File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void Errors_in_update_are_logged_once_per_ten_seconds_and_a_drawing_error_closes_the_panel()
    {
        Run("level", "wait 1");
        var items = ItemManager.instance.spawnedItems;
        // A null spawnedItems makes Update throw every frame; the log shows it once in the first 5
        // s and a second time after 12 s.
        ItemManager.instance.spawnedItems = null;
        try
        {
            Run("wait 5");
            Assert.Single(Regex.Matches(Log.ToString(), @"\] Update: "));
            Run("wait 7");
            Assert.Equal(2, Regex.Matches(Log.ToString(), @"\] Update: ").Count);
        }
        finally { ItemManager.instance.spawnedItems = items; }

        Run("host", "level", "wait 1", "client", "look terminal");
        REPOLib.Modules.NetworkedEvent.Without.Add(1);
        Run("key F");
        // A snapshot with one default row, marked as fresh, makes drawing fail; the panel closes
        // and the OnGUI error is logged.
        Net.Remote = new Snapshot { Rows = { new RowState() } };
        Net.RemoteTime = Time.unscaledTime;
        Run("wait 0.1");
        Assert.False(TerminalUi.IsOpen);
        Assert.Contains("] OnGUI: ", Log.ToString());
    }
}
