/*
 * Exercises the item terminal through scripted runs: placement on a free truck wall and the room
 * pose it publishes, the client applying that pose, moving and saving the pose per area, and when
 * the panel opens and closes. Each test drives the game with inherited Run commands, then reads
 * back model position, pedestal state, prompt labels, log text and config values. Poses travel as
 * a scene key, a bar, then eight comma-separated numbers; in these tests a trailing 1 goes with an
 * active pedestal and a trailing 0 with a wall mount.
 */
using System.Linq;
using Photon.Pun;
using TruckItemTerminal;
using UnityEngine;
using Xunit;

public class TerminalTests : Game
{
    /// <summary>
    /// Compares by the length of the difference vector, so any axis off by 0.01 or more fails, and
    /// the message shows both vectors.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, expected + " != " + actual);

    /// <summary>
    /// Reads Terminal's static non-public pedestal object through reflection, with a null target
    /// because the field is static, and reports whether it is active.
    /// </summary>
    private static bool Standing(Transform model) => ((GameObject)typeof(Terminal)
        .GetField("pedestal", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).activeSelf;

    [Fact]
    public void Placement_on_a_free_wall_publishes_the_pose_and_shows_the_screen()
    {
        Run("buy Item Grenade Explosive 2", "host", "level", "wait 3");
        var pose = (string)PhotonNetwork.CurrentRoom.CustomProperties["TruckItemTerminal.Pose"];
        // The scene key comes before the bar; the first three numbers are the position, here the
        // right side wall at x 1.9 and height 1.25.
        Assert.StartsWith("Level 1:0|1.9,1.25,0,", pose);
        Assert.EndsWith(",0", pose);
        Assert.Contains("Terminal aufgestellt: " + pose, Log.ToString());
        Assert.False(Standing(Model()));
        var text = Start.Screen().text;
        Assert.Contains("ITEM-TERMINAL", text);
        Assert.Contains("2 deployed", text);
        Assert.Contains("[F]", text);
        Run("shop", "wait 2");
        Assert.Contains("SHOP", Start.Screen().text);
    }

    [Fact]
    public void Placement_keeps_away_from_screen_charger_healer_and_door_and_stands_free_without_walls()
    {
        Run("level");
        TruckHealer healer = Object.FindFirstObjectByType<TruckHealer>();
        healer.transform.position = new Vector3(1.85f, 1.25f, 0f);
        ChargingStation.instance.transform.position = new Vector3(-1.85f, 1.25f, 0f);
        Run("wait 1");
        // Both side spots near x ±1.85 are taken, yet the model stays on a side wall (two decimal
        // places), so it has to shift along z to keep one unit from each object.
        Assert.Equal(1.9f, Mathf.Abs(Model().position.x), 2);
        Assert.True(Vector3.Distance(Model().position, healer.transform.position) >= 1f);
        Assert.True(Vector3.Distance(Model().position, ChargingStation.instance.transform.position) >= 1f);
        Assert.True(Vector3.Distance(Model().position, TruckScreenText.instance.transform.position) >= 1f);
        // Keeps the model away from the door end of the truck.
        Assert.True(Model().position.z > -2.5f);

        Run("level");
        // DestroyImmediate removes the walls at once, so the search during the next wait finds
        // none and falls back to a free-standing pedestal.
        foreach (var wall in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(c => c.name.StartsWith("Wall ")))
            Object.DestroyImmediate(wall.gameObject);
        Run("wait 1");
        Assert.Contains("Keine freie Truck-Wand gefunden", Log.ToString());
        Assert.True(Standing(Model()));
        Assert.Equal(Terminal.MountHeight, Model().position.y, 2);
    }

    [Fact]
    public void Client_applies_the_room_pose_only_in_its_own_scene()
    {
        Run("client", "level");
        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        // The scene key differs from the loaded level, so the client must not spawn a model.
        room["TruckItemTerminal.Pose"] = "Level 9:8|0,1.25,0,0,0,0,1,1";
        Run("wait 1");
        Assert.Null(Model());
        // With a matching key the raw position is applied, and the trailing 1 brings up the
        // pedestal.
        room["TruckItemTerminal.Pose"] = "Level 1:0|0,1.25,0.5,0,0,0,1,1";
        Run("wait 1");
        Near(new Vector3(0f, 1.25f, 0.5f), Model().position);
        Assert.True(Standing(Model()));
    }

    [Fact]
    public void Move_terminal_saves_the_pose_for_the_area_Esc_restores_and_auto_spot_clears()
    {
        OpenIn("level");
        Run("click Move terminal", "at 0 0 0 -90", "wait 0.2");
        Assert.Contains("[F] Place terminal here    [Esc] Cancel", Labels());
        Run("key F");
        Assert.False(TerminalUi.IsOpen);
        Near(new Vector3(-1.9f, 1.6f, 0f), Model().position);
        // Facing yaw -90 stores the quaternion 0,-0.7071,0,0.7071 as values four to seven; the
        // position 1.9,-0.1,2.88 is relative to the screen, not the world point -1.9,1.6,0.
        Assert.Equal("1.9,-0.1,2.88,0,-0.7071,0,0.7071,0", Plugin.PoseLevel.Value);
        Assert.Equal("", Plugin.PoseLobby.Value);

        // The saved pose is relative to the truck screen: the next level places the model there again.
        Run("level", "wait 1");
        Near(new Vector3(-1.9f, 1.6f, 0f), Model().position);
        Run("lobby", "wait 1");
        // The lobby pose is still empty, so the automatic right-wall spot is used there.
        Near(new Vector3(1.9f, 1.25f, 0f), Model().position);

        Run("level", "wait 1", "look terminal", "key F", "wait 0.1", "click Move terminal");
        // Pitching the camera steeply down makes the preview stand free at mount height instead of
        // snapping to a wall.
        GameDirector.instance.MainCamera.transform.rotation = Quaternion.Euler(60f, 90f, 0f);
        Run("wait 0.2");
        Assert.True(Standing(Model()));
        Assert.Equal(Terminal.MountHeight, Model().position.y, 2);
        Run("key Escape");
        // Escape drops the preview and brings back the saved wall pose, pedestal off.
        Near(new Vector3(-1.9f, 1.6f, 0f), Model().position);
        Assert.False(Standing(Model()));

        Run("look terminal", "key F", "wait 0.1", "click Auto spot");
        // Auto spot empties the saved level pose and places the model at the automatic spot again.
        Assert.Equal("", Plugin.PoseLevel.Value);
        Near(new Vector3(1.9f, 1.25f, 0f), Model().position);
    }

    [Fact]
    public void Panel_opens_at_the_terminal_holds_input_and_closes_by_key_X_distance_and_level_end()
    {
        Run("level", "wait 1");
        // F does nothing while the player is not looking at the terminal.
        Run("key F");
        Assert.False(TerminalUi.IsOpen);
        Run("look terminal");
        Assert.Contains("[F] Open item terminal", Labels());
        Run("key F", "wait 0.1");
        Assert.True(TerminalUi.IsOpen);
        Assert.True(Cursor.visible);
        foreach (var hold in new[] { "InputDisableMovement", "InputDisableAiming", "DisableControlsExcept", "SetDisableEscMenu", "CursorUnlock" })
            Assert.Equal(Time.time, SemiFunc.Calls[hold]);
        Run("key F");
        Assert.False(TerminalUi.IsOpen);
        Assert.False(Cursor.visible);
        Run("key F", "key Escape");
        Assert.False(TerminalUi.IsOpen);
        Run("key F", "wait 0.1", "click X");
        Assert.False(TerminalUi.IsOpen);
        // Moving away from the terminal closes the panel.
        Run("key F", "at -1.5 0 -2.5");
        Assert.False(TerminalUi.IsOpen);
        Run("look terminal", "key F", "level");
        Assert.False(TerminalUi.IsOpen);
    }

    [Fact]
    public void Panel_stays_shut_under_text_input_or_a_menu_page_and_opens_anywhere_in_the_truck_when_not_only_at_terminal()
    {
        Run("level", "wait 1", "look terminal");
        SemiFunc.TextInputActive = true;
        Run("key F");
        Assert.False(TerminalUi.IsOpen);
        SemiFunc.TextInputActive = false;
        // Sets a current menu page through reflection; it is cleared again so the later steps can
        // open the panel.
        Priv.MenuPage.SetValue(MenuManager.instance, new GameObject("Menu").AddComponent<MenuPage>());
        Run("key F");
        Assert.False(TerminalUi.IsOpen);
        Priv.MenuPage.SetValue(MenuManager.instance, null);

        // Far from the terminal and facing away, F is ignored until OnlyAtTerminal is switched
        // off.
        Run("at 0 0 -2 180", "key F");
        Assert.False(TerminalUi.IsOpen);
        Plugin.OnlyAtTerminal.Value = false;
        Run("key F");
        Assert.True(TerminalUi.IsOpen);
    }

    [Fact]
    public void Language_setting_picks_German_English_or_the_machines_language()
    {
        Run("level", "wait 1", "look terminal");
        Plugin.Language.Value = UiLanguage.Deutsch;
        Run("wait 0.1");
        Assert.Contains("[F] Item-Terminal öffnen", Labels());
        Plugin.Language.Value = UiLanguage.Auto;
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
            Run("wait 0.1");
            Assert.Contains("[F] Item-Terminal öffnen", Labels());
            System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("fr-FR");
            Run("wait 0.1");
            Assert.Contains("[F] Open item terminal", Labels());
        }
        finally { System.Globalization.CultureInfo.CurrentUICulture = culture; }
    }
}
