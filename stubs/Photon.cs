/*
 * Stand-in for Photon (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun), REPOLib
 * (REPOLib.Modules) and TextMesh Pro (TMPro): one in-process room whose events wait in a queue
 * until Deliver hands them to their handlers, and a text mesh that keeps its text. It is none of
 * these libraries; it holds only what the plugin calls.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
    }

    public class WebFlags { }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Player MasterClient { get; set; } = new Player(1);
        public static Player LocalPlayer { get; set; } = MasterClient;
        public static bool IsMasterClient => MasterClient != null && LocalPlayer.ActorNumber == MasterClient.ActorNumber;
        public static Room CurrentRoom { get; set; } = new Room();
    }
}

namespace REPOLib.Modules
{
    public class NetworkedEvent
    {
        private static readonly Dictionary<string, NetworkedEvent> events = new Dictionary<string, NetworkedEvent>();
        private static readonly Queue<(string name, int target, EventData data)> queue = new Queue<(string, int, EventData)>();
        private readonly Action<EventData> handler;
        /// <summary>Actors that do not run the plugin: events to them are lost.</summary>
        public static readonly HashSet<int> Without = new HashSet<int>();

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            handler = eventAction;
            events[name] = this;
        }

        public string Name { get; }

        /// <summary>Queues the event once for each target actor, the master client when none is named.</summary>
        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions)
        {
            var targets = raiseEventOptions.TargetActors ?? new[] { PhotonNetwork.MasterClient.ActorNumber };
            foreach (var target in targets)
                queue.Enqueue((Name, target, new EventData { Sender = PhotonNetwork.LocalPlayer.ActorNumber, CustomData = eventContent }));
        }

        /// <summary>Hands each queued event to its handler as its target receives it, then switches back.</summary>
        public static void Deliver()
        {
            var local = PhotonNetwork.LocalPlayer;
            while (queue.Count > 0)
            {
                var (name, target, data) = queue.Dequeue();
                if (Without.Contains(target)) continue;
                PhotonNetwork.LocalPlayer = new Player(target);
                events[name].handler(data);
            }
            PhotonNetwork.LocalPlayer = local;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
    }

    public static class Items
    {
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) =>
            item && item.prefab ? UnityEngine.Object.Instantiate(item.prefab, position, rotation, null) : null;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshPro : MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public Color color;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public RectTransform rectTransform { get; } = new RectTransform();
    }
}
