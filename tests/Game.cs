// Loads the plugin once per test run and puts the stand-in scene and the settings back before each test.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using TruckItemTerminal;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Game
{
    internal static readonly StringBuilder Log = new StringBuilder();
    internal static readonly string BootLog;
    internal static readonly string ConfigFile;

    static Game()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tit-tests-" + Environment.ProcessId);
        ConfigFile = Path.Combine(dir, Plugin.Guid + ".cfg");
        if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        Console.SetOut(new StringWriter(Log));
        Start.Boot(dir);
        BootLog = Log.ToString();
    }

    protected Game()
    {
        TruckLevel.Reset();
        foreach (var f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.GetValue(null) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
        Plugin.Loadout.Clear();
        Plugin.ShopLimits.Clear();
        TerminalUi.Close();
        // The panel remembers its tab and page between openings.
        typeof(TerminalUi).GetField("category", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        typeof(TerminalUi).GetField("shopPage", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        BepInEx.UnityInput.State.Held.Clear();
        BepInEx.UnityInput.State.MouseHeld = false;
        PlayerLoop.Frame();
        Log.Clear();
    }

    /// <summary>Runs typed commands of the start.</summary>
    protected static void Run(params string[] lines)
    {
        foreach (var line in lines) Start.Run(line);
    }

    /// <summary>Loads the truck, lets the terminal be placed and the fill-up run, then opens the panel at the terminal.</summary>
    protected static void OpenIn(string kind)
    {
        Run(kind, "wait 3", "look terminal", "key F", "wait 0.1");
    }

    /// <summary>The footer's message, without its "> ".</summary>
    protected static string Message() => Labels().FirstOrDefault(l => l.StartsWith("> "))?.Substring(2);

    protected static string[] Labels() => GUI.Labels.Select(l => l.Value).ToArray();

    protected static string[] Live() =>
        UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Select(a => a.item.name).ToArray();

    /// <summary>The terminal model's root, null while there is none.</summary>
    protected static Transform Model() => Start.Screen()?.transform.parent;

    protected static int Count(string key) => Live().Count(k => k == key);
}
