/*
 * The start: plays the host's part. It loads the plugin as BepInEx does, then reads one command a
 * line from standard input and drives frames over the stand-ins in stubs/.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Start
{
    public static void Main()
    {
        Boot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        string line;
        // Commands are read one per line until standard input ends; blank lines are skipped and
        // surrounding spaces trimmed before Run sees them.
        while ((line = Console.ReadLine()) != null)
            if (line.Trim().Length > 0) Run(line.Trim());
    }

    public static void Boot(string configPath)
    {
        // The config path must be set before Chainloader.Load, because the plugin's constructor
        // builds its config file path from Paths.ConfigPath.
        Paths.ConfigPath = configPath;
        TruckLevel.Setup();
        Chainloader.Load(typeof(TruckItemTerminal.Plugin));
        PlayerLoop.Frame();
    }

    /// <summary>The text mesh on the terminal model, null while there is no model.</summary>
    public static TMPro.TextMeshPro Screen() =>
        UnityEngine.Object.FindObjectsByType<TMPro.TextMeshPro>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "Bildschirm");

    /// <summary>
    /// Invariant culture makes "1.5" parse the same on any system locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public static void Run(string line)
    {
        Console.WriteLine("> " + line);
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = string.Join(" ", words.Skip(1));
        // The key and mouse fields set on this shared state are what the next PlayerLoop.Frame
        // reads.
        var input = UnityInput.State;
        switch (words[0])
        {
            case "level": case "lobby": case "shop":
                TruckLevel.Load(words[0]);
                PlayerLoop.Frame();
                break;
            case "buy":
                // The item name may contain spaces and the last word is the count: "buy Item Gun
                // 2" adds 2 to the "Item Gun" tally. No frame runs here.
                var key = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                var stats = StatsManager.instance.itemsPurchased;
                stats[key] = (stats.TryGetValue(key, out var n) ? n : 0) + int.Parse(words[^1]);
                Console.WriteLine(key + ": " + stats[key] + " bought");
                break;
            case "wait":
                // Seconds become a whole number of frames, 1 / Step per second, rounded to the
                // nearest.
                for (var i = 0; i < Mathf.RoundToInt(F(words[1]) / PlayerLoop.Step); i++) PlayerLoop.Frame();
                break;
            case "look":
                var shown = Screen();
                if (shown == null) { Console.WriteLine("no terminal here yet"); break; }
                var root = shown.transform.parent;
                // Places the eye 1.2 m in front of the model root, with the feet 1.6 m lower, and
                // turns the player to face back toward the model.
                var eye = root.position + root.forward * 1.2f;
                TruckLevel.MovePlayer(eye - Vector3.up * 1.6f, Quaternion.LookRotation(-root.forward).eulerAngles.y);
                PlayerLoop.Frame();
                break;
            case "at":
                TruckLevel.MovePlayer(new Vector3(F(words[1]), F(words[2]), F(words[3])), words.Length > 4 ? F(words[4]) : 0f);
                PlayerLoop.Frame();
                break;
            case "key":
                input.Down.Add(Enum.Parse<KeyCode>(words[1]));
                PlayerLoop.Frame();
                break;
            case "hold":
                // Held keys stay pressed over every following frame until a matching release; no
                // frame runs here.
                input.Held.Add(Enum.Parse<KeyCode>(words[1]));
                break;
            case "release":
                input.Held.Remove(Enum.Parse<KeyCode>(words[1]));
                break;
            case "click":
                // A trailing number picks among labels with the same text: "click Buy 2" presses
                // the second "Buy". With one word, "click 5" looks for a label reading "5".
                var numbered = words.Length > 2 && int.TryParse(words[^1], out _);
                var nth = numbered ? int.Parse(words[^1]) : 1;
                var text = numbered ? string.Join(" ", words.Skip(1).Take(words.Length - 2)) : rest;
                var hits = GUI.Labels.Where(l => l.Value == text).ToList();
                if (hits.Count < nth) { Console.WriteLine("no label \"" + text + "\""); break; }
                var r = hits[nth - 1].Key;
                // GUI rects count y from the top while the mouse counts from the bottom. A rect at
                // y 100 with height 20 on a 1080-pixel screen puts the mouse at y 970.
                input.mousePosition = new Vector3(r.x + r.width / 2, UnityEngine.Screen.height - (r.y + r.height / 2), 0f);
                input.MouseDown = true;
                PlayerLoop.Frame();
                break;
            case "wheel":
                // The wheel turns with the mouse at the screen centre.
                input.mousePosition = new Vector3(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f, 0f);
                input.mouseScrollDelta = new Vector2(0f, F(words[1]));
                PlayerLoop.Frame();
                break;
            case "screen":
                // Labels are listed top to bottom, then left to right.
                foreach (var l in GUI.Labels.OrderBy(l => l.Key.y).ThenBy(l => l.Key.x))
                    Console.WriteLine("  [" + l.Key.x + "," + l.Key.y + "] " + l.Value);
                if (Screen() != null) Console.WriteLine("  terminal screen: " + Screen().text.Replace("\n", " | "));
                break;
            case "items":
                foreach (var a in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                {
                    var p = a.transform.position;
                    Console.WriteLine("  " + a.item.name + " at " + p.x.ToString("0.00", CultureInfo.InvariantCulture) + ","
                        + p.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + p.z.ToString("0.00", CultureInfo.InvariantCulture));
                }
                break;
            case "config":
                Console.WriteLine(File.ReadAllText(Path.Combine(Paths.ConfigPath, TruckItemTerminal.Plugin.Guid + ".cfg")));
                break;
            case "client": case "host":
                // gameMode 1 turns on multiplayer. The client takes actor 2 while the master
                // client stays actor 1, so it is not master; the host takes actor 1 and is.
                GameManager.instance.gameMode = 1;
                Photon.Pun.PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(words[0] == "client" ? 2 : 1);
                PlayerLoop.Frame();
                break;
            default:
                Console.WriteLine("unknown command");
                break;
        }
    }
}
