/*
 * Checks what loading the plugin left behind, using the config file and BootLog captured once by
 * Game's static constructor.
 */
using System.IO;
using HarmonyLib;
using TruckItemTerminal;
using Xunit;

public class LoadTests : Game
{
    [Fact]
    public void Load_binds_settings_installs_patches_and_logs()
    {
        var config = File.ReadAllText(ConfigFile);
        // Each section header and default value must appear in the written config.
        foreach (var line in new[] { "[Allgemein]", "Taste = F", "[Host]", "SpawnAbstand = 0.12", "[Shop]", "PlaetzeItems = -1", "[Position]", "Lobby = " })
            Assert.Contains(line, config);
        // Each patched game method must list the plugin's GUID among its Harmony owners.
        foreach (var method in new[] { AccessTools.Method(typeof(ItemManager), "GetPurchasedItems"), AccessTools.Method(typeof(ItemWalkieBox), "OutOfStore"),
                     AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager"), AccessTools.Method(typeof(ShopManager), "GetAllItemVolumesInScene") })
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
        // Read from BootLog because each test clears Log.
        Assert.Contains("[Info: Truck Item Terminal] Truck Item Terminal 1.0.1 geladen.", BootLog);
    }
}
