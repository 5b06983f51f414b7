/*
 * Tests the host's shop rules: per-item limits raise Item.maxAmountInShop, quotas grow
 * ShopManager.itemSpawnTargetAmount, raised items move to the end of potentialItems, and extra
 * item volumes named with " (Terminal)" are cloned when slots run short.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TruckItemTerminal;
using UnityEngine;
using Xunit;

public class ShopTests : Game
{
    /// <summary>
    /// The shared Item asset whose fields the plugin changes and later gives back.
    /// </summary>
    private static Item Grenade => StatsManager.instance.itemDictionary["Item Grenade Explosive"];

    /// <summary>
    /// Cloned volumes are found by their name suffix.
    /// </summary>
    private static ItemVolume[] Clones() => ShopManager.instance.itemVolumes.Where(v => v.name.EndsWith(" (Terminal)")).ToArray();

    [Fact]
    public void Shop_rules_raise_the_limit_grow_the_quota_prefer_raised_items_and_give_the_game_values_back()
    {
        Run("buy Item Grenade Explosive 2");
        Plugin.ShopLimits.Set("Item Grenade Explosive", 5);
        Plugin.OwnedCounts.Value = false;
        Run("shop");
        var shop = ShopManager.instance;
        // With owned items not counted the limit of 5 is raised by the 2 owned: 7.
        Assert.Equal(7, Grenade.maxAmountInShop);
        Assert.Equal(10, shop.itemSpawnTargetAmount);
        Assert.Equal(5, shop.potentialItems.Count(i => i == Grenade));
        // All five grenade entries sit at the end of potentialItems, so raised items are chosen
        // first.
        Assert.All(shop.potentialItems.Skip(shop.potentialItems.Count - 5), i => Assert.Same(Grenade, i));
        Assert.Equal(5, Count("Item Grenade Explosive"));

        // A second shop load gives the same values; they do not stack.
        Run("shop");
        Assert.Equal(new[] { 7, 10 }, new[] { Grenade.maxAmountInShop, shop.itemSpawnTargetAmount });
        Plugin.ShopLimits.Clear();
        Plugin.OwnedCounts.Value = true;
        Run("shop", "shop");
        // After clearing the rules, two shop loads leave the game's values 3 and 8.
        Assert.Equal(new[] { 3, 8 }, new[] { Grenade.maxAmountInShop, shop.itemSpawnTargetAmount });
    }

    [Fact]
    public void Shop_limit_counts_owned_items_only_when_set_to_and_never_lifts_a_zero_limit()
    {
        Run("buy Item Grenade Explosive 2", "buy Item Mine Explosive 1");
        Plugin.ShopLimits.Set("Item Grenade Explosive", 5);
        Plugin.ShopLimits.Set("Item Mine Explosive", 0);
        Plugin.PreferChanged.Value = false;
        Run("shop");
        // Counting owned items keeps the limit at 5, and a zero limit stays 0 though a mine is
        // owned.
        Assert.Equal(new[] { 5, 0 }, new[] { Grenade.maxAmountInShop, StatsManager.instance.itemDictionary["Item Mine Explosive"].maxAmountInShop });
        Assert.NotSame(Grenade, ShopManager.instance.potentialItems.Last());
        Plugin.OwnedCounts.Value = false;
        Run("shop");
        Assert.Equal(new[] { 7, 0 }, new[] { Grenade.maxAmountInShop, StatsManager.instance.itemDictionary["Item Mine Explosive"].maxAmountInShop });
    }

    [Fact]
    public void Shop_rules_leave_a_client_alone()
    {
        Plugin.ShopLimits.Set("Item Grenade Explosive", 5);
        Plugin.QuotaItems.Value = 12;
        // As a client nothing changes: the game's values remain and no volume is cloned.
        Run("client", "shop");
        Assert.Equal(new[] { 3, 8 }, new[] { Grenade.maxAmountInShop, ShopManager.instance.itemSpawnTargetAmount });
        Assert.Empty(Clones());
    }

    [Fact]
    public void Extra_slots_are_cloned_on_the_same_floor_inside_the_walls_apart_from_each_other()
    {
        // 20 carts and 40 items exceed the room, so the log must report slots left without a free
        // place.
        Plugin.ShopLimits.Set("Item Cart Medium", 20);
        Plugin.QuotaItems.Value = 40;
        Run("shop");
        var line = Regex.Match(Log.ToString(), @"Shop: (\d+) zusätzliche Plätze, (\d+) ohne freien Platz\.");
        Assert.True(line.Success);
        Assert.True(int.Parse(line.Groups[2].Value) > 0);
        var clones = Clones();
        Assert.Equal(int.Parse(line.Groups[1].Value), clones.Length);
        // Each live cart needs a large slot: the one original plus each large clone.
        Assert.Equal(1 + clones.Count(c => c.itemVolume == SemiFunc.itemVolume.large), Count("Item Cart Medium"));
        var all = ShopManager.instance.itemVolumes;
        foreach (var c in clones)
        {
            // Every clone sits on the floor at 0.05 and within 1.9 of the centre in x.
            Assert.Equal(0.05f, c.transform.position.y, 3);
            Assert.True(Mathf.Abs(c.transform.position.x) < 1.9f);
            var large = c.itemVolume == SemiFunc.itemVolume.large;
            // Large clones keep 0.63 from other large volumes, small ones 0.22 from every volume.
            Assert.All(all.Where(v => v != c && (!large || v.itemVolume == c.itemVolume)),
                v => Assert.True((v.transform.position - c.transform.position).magnitude >= (large ? 0.63f : 0.22f)));
        }
    }

    [Fact]
    public void Extra_small_slot_is_stacked_when_nothing_is_free_beside_it()
    {
        Run("shop");
        var source = ShopManager.instance.itemVolumes.Single(v => v.itemVolume == SemiFunc.itemVolume.healthPack).transform.position;
        // Three cubes block the floor around the health pack slot.
        foreach (var (x, z, width, depth) in new[] { (-1.575f, 2.2f, 0.65f, 1.4f), (-0.575f, 2.2f, 0.75f, 1.4f), (-1.1f, 1.925f, 0.3f, 0.85f) })
        {
            var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            crate.transform.position = new Vector3(x, 0.5f, z);
            crate.transform.localScale = new Vector3(width, 1f, depth);
        }
        // Asking for two health slots and rescanning needs one extra slot.
        Plugin.QuotaHealth.Value = 2;
        ShopManager.instance.GetAllItemVolumesInScene();
        Assert.Contains("Shop: 1 zusätzliche Plätze, 0 ohne freien Platz.", Log.ToString());
        // With no floor free, the clone is stacked 0.3 above the original slot.
        Assert.Equal(source + Vector3.up * 0.3f, Clones().Single().transform.position);
    }
}
