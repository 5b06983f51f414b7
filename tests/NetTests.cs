/*
 * Tests the host–client exchange through Net: the "host" and "client" commands switch the role
 * this process plays, and swapping PhotonNetwork.LocalPlayer sends as another actor.
 * Net.RemoteTime changes when the client accepts a state, so an unchanged value shows a message
 * was dropped.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using TruckItemTerminal;
using Xunit;

public class NetTests : Game
{
    private const string Grenade = "Item Grenade Explosive";

    /// <summary>Host places the terminal in a level with two grenades none of which start out, then this process acts as client 2.</summary>
    private static void ClientInLevel()
    {
        Run("buy Item Grenade Explosive 2");
        Plugin.Loadout.Set(Grenade, 0);
        // The host stocks the level with no grenade out, then the process acts as client 2.
        Run("host", "level", "wait 1", "client");
    }

    [Fact]
    public void Client_panel_shows_the_hosts_snapshot_and_the_answer_to_its_request()
    {
        ClientInLevel();
        Run("look terminal", "key F", "wait 0.1");
        Assert.Contains("0 / 2 deployed", Labels());
        Run("click + 1", "wait 0.1");
        Assert.Equal("1 item spawning", Message());
        Run("host", "wait 0.5");
        // The request takes effect once the process runs as host again: one grenade is live.
        Assert.Equal(1, Count(Grenade));
    }

    [Fact]
    public void View_only_host_changes_nothing_and_answers_code_6()
    {
        Plugin.ClientsMayUse.Value = false;
        ClientInLevel();
        Run("look terminal", "key F", "wait 0.1");
        Assert.Contains("The host only allows viewing.", Labels());
        Run("click + 1", "wait 0.1");
        // A start selection request sent directly is refused as well and leaves the loadout at 0.
        Net.Send(Op.Target, Grenade, 2);
        Run("wait 0.1");
        Assert.Equal("The host only allows viewing", Message());
        Assert.Equal(0, Plugin.Loadout.Get(Grenade));
        Run("host", "wait 0.5");
        Assert.Equal(0, Count(Grenade));
    }

    [Fact]
    public void Answer_goes_to_the_asking_actor_alone_and_states_from_others_than_the_master_are_dropped()
    {
        ClientInLevel();
        var before = Net.RemoteTime;
        // The request goes out as actor 3, which is listed in NetworkedEvent.Without; client 2
        // must not pick up that answer, so RemoteTime stays unchanged.
        NetworkedEvent.Without.Add(3);
        PhotonNetwork.LocalPlayer = new Player(3);
        Net.Send(Op.Live, Grenade, 1);
        PhotonNetwork.LocalPlayer = new Player(2);
        Run("wait 0.1");
        Assert.Equal(before, Net.RemoteTime);
        Run("host", "wait 0.5", "client");
        // The host still carried out actor 3's request.
        Assert.Equal(1, Count(Grenade));

        // Net's private state event, used to raise states as other actors.
        var state = (NetworkedEvent)typeof(Net).GetField("state", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        var options = new RaiseEventOptions { TargetActors = new[] { 2 } };
        PhotonNetwork.LocalPlayer = new Player(3);
        // A state raised by actor 3 is ignored; the same state from actor 1, the master, is
        // accepted.
        state.RaiseEvent(new object[] { new int[6], new string[0], new int[0] }, options, SendOptions.SendReliable);
        PhotonNetwork.LocalPlayer = new Player(2);
        Run("wait 0.1");
        Assert.Equal(before, Net.RemoteTime);
        PhotonNetwork.LocalPlayer = new Player(1);
        state.RaiseEvent(new object[] { new int[6], new string[0], new int[0] }, options, SendOptions.SendReliable);
        PhotonNetwork.LocalPlayer = new Player(2);
        Run("wait 0.1");
        Assert.NotEqual(before, Net.RemoteTime);
    }
}
