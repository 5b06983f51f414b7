/*
 * Carries terminal requests from clients to the host and state snapshots back over two REPOLib
 * networked events. On the host or in single player, Send calls Host.Handle directly and shows the
 * result; otherwise it sends op, key and value reliably to the master client. The host handles the
 * request and replies only to the sender with a snapshot flattened into a meta array, the keys and
 * three numbers per key. Clients accept states only from the master client and keep the latest in
 * Remote with its arrival time.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace TruckItemTerminal {
	internal static class Net {
		private const string PoseKey = "TruckItemTerminal.Pose";
		private static NetworkedEvent request;
		private static NetworkedEvent state;
		internal static Snapshot Remote;
		internal static float RemoteTime = -100f;

		/// <summary>
		/// Creates both events, so it must run before Send is used or any event arrives.
		/// </summary>
		internal static void Init() {
			request = new NetworkedEvent("TruckItemTerminal Request", OnRequest);
			state = new NetworkedEvent("TruckItemTerminal State", OnState);
		}

		internal static void Send(int op, string key, int value) {
			if (SemiFunc.IsMasterClientOrSingleplayer()) {
				int[] r = Host.Handle(op, key, value);
				TerminalUi.ShowMessage(r[0], r[1]);
			} else {
				request.RaiseEvent(new object[] { op, key ?? "", value }, NetworkingEvents.RaiseMasterClient,
					SendOptions.SendReliable);
			}
		}

		private static void OnRequest(EventData data) {
			try {
				if (!Plugin.ManagersReady() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
				object[] d = data.CustomData as object[];
				// Drops any payload that is not shaped as int, string, int.
				if (d == null || d.Length < 3 || !(d[0] is int) || !(d[1] is string) || !(d[2] is int)) return;
				int op = (int)d[0];
				int[] reply = new int[2];
				// Op 0 fragt nur den Zustand ab.
				if (op != Op.State) {
					// Value is clamped to -999..999 before Host.Handle; when clients may not use
					// the terminal, the reply carries code 6 and nothing changes.
					reply = Plugin.ClientsMayUse.Value
						? Host.Handle(op, (string)d[1], Mathf.Clamp((int)d[2], -999, 999))
						: new[] { Msg.ReadOnly, 0 };
				}
				Reply(data.Sender, reply);
			}
			catch (System.Exception e) { Plugin.LogLimited("OnRequest", e); }
		}

		// Antwort nur an den anfragenden Client.
		private static void Reply(int actor, int[] result) {
			Snapshot snapshot = Host.BuildSnapshot();
			int count = snapshot.Rows.Count;
			string[] keys = new string[count];
			// Three numbers per row, in the order owned, live, target; OnState reads them back at
			// the same offsets.
			int[] numbers = new int[count * 3];
			for (int i = 0; i < count; i++) {
				keys[i] = snapshot.Rows[i].Key;
				numbers[i * 3] = snapshot.Rows[i].Owned;
				numbers[i * 3 + 1] = snapshot.Rows[i].Live;
				numbers[i * 3 + 2] = snapshot.Rows[i].Target;
			}
			// Order: pending, to cart, clients may use, can spawn, result code, result count.
			int[] meta = { snapshot.Pending, snapshot.ToCart ? 1 : 0, Plugin.ClientsMayUse.Value ? 1 : 0,
				snapshot.CanSpawn ? 1 : 0, result[0], result[1] };
			RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { actor } };
			state.RaiseEvent(new object[] { meta, keys, numbers }, options, SendOptions.SendReliable);
		}

		private static void OnState(EventData data) {
			try {
				// Nur Zustände vom Host annehmen.
				if (PhotonNetwork.MasterClient == null || data.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
				object[] d = data.CustomData as object[];
				if (d == null || d.Length < 3) return;
				int[] meta = d[0] as int[];
				string[] keys = d[1] as string[];
				int[] numbers = d[2] as int[];
				if (meta == null || meta.Length < 6 || keys == null || numbers == null
					|| numbers.Length < keys.Length * 3) return;
				Snapshot r = new Snapshot();
				r.Pending = meta[0];
				r.ToCart = meta[1] != 0;
				r.MayUse = meta[2] != 0;
				r.CanSpawn = meta[3] != 0;
				for (int i = 0; i < keys.Length; i++) {
					RowState row = new RowState();
					row.Key = keys[i];
					row.Owned = numbers[i * 3];
					row.Live = numbers[i * 3 + 1];
					row.Target = numbers[i * 3 + 2];
					r.Rows.Add(row);
				}
				Remote = r;
				RemoteTime = Time.unscaledTime;
				// A zero result code shows no message, which covers op 0 state queries.
				if (meta.Length > 5 && meta[4] != Msg.None) TerminalUi.ShowMessage(meta[4], meta[5]);
			}
			catch (System.Exception e) { Plugin.LogLimited("OnState", e); }
		}

		internal static void PublishPose(string pose) {
			// Only the master client in multiplayer writes the pose; ReadPose reads it from the
			// room on any peer.
			if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
			Hashtable props = new Hashtable();
			props[PoseKey] = pose;
			PhotonNetwork.CurrentRoom.SetCustomProperties(props, null, null);
		}

		internal static string ReadPose() {
			if (PhotonNetwork.CurrentRoom == null) return null;
			object value;
			if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PoseKey, out value)) return null;
			return value as string;
		}
	}
}
