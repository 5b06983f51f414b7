/*
 * Tracks purchased equipment on the host and reconciles it with what physically exists in the
 * scene. Each Tick call resets all per-scene state when the level generator instance changes. Once
 * the level reaches its main state, it waits 2.5 seconds and, if the limit setting allows, queues
 * missing pieces. It then spawns one queued piece per delay interval. Live counts combine the item
 * manager's spawned list with recently spawned objects and leave out items being removed; each
 * walkie box and its radios count as one piece. Handle turns terminal operations into spawns,
 * removals or loadout changes and returns a code and a count, and BuildSnapshot packs owned, live
 * and target counts per key into rows.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace TruckItemTerminal {
	internal class RowState {
		internal string Key;
		/// <summary>
		/// Purchase count for the key; OwnedItems drops counts of zero or less, so rows built by
		/// BuildSnapshot hold values above zero.
		/// </summary>
		internal int Owned;
		// Vor/im Truck stehende Einzelstücke.
		internal int Live;
		// Vorgemerkte Anzahl, -1 = ganzer Bestand.
		internal int Target;
	}

	// Gesamtzustand für das Terminal. Der Host baut ihn, Clients erhalten ihn per Netzwerk.
	internal class Snapshot {
		internal readonly List<RowState> Rows = new List<RowState>();
		/// <summary>
		/// Number of spawns still waiting in the host queue.
		/// </summary>
		internal int Pending;
		internal bool ToCart;
		// Host lässt Clients das Terminal nutzen.
		internal bool MayUse = true;
		// Spawn-Operationen sind im Szenenzustand zulässig.
		internal bool CanSpawn;
	}

	internal static class Host {
		/// <summary>
		/// Queued spawn; Key is the purchase key used for counting, and SpawnNow skips the entry if
		/// Item no longer exists by then.
		/// </summary>
		private class Pending {
			internal string Key;
			internal Item Item;
		}

		// Walkie-Box samt der daraus ausgepackten Funkgeräte, zählt als ein Stück.
		private class WalkieSet {
			internal string Key;
			internal readonly List<ItemAttributes> Parts = new List<ItemAttributes>();

			/// <summary>
			/// Returns the first part that still exists and is not being removed, so the set keeps
			/// counting as one piece while any part survives; returns null once every part is gone.
			/// </summary>
			internal ItemAttributes FirstAlive() {
				for (int i = 0; i < Parts.Count; i++) {
					if (Parts[i] && !Host.dying.Contains(Parts[i])) return Parts[i];
				}
				return null;
			}
		}

		/// <summary>
		/// Item type that FillUp and spawn-all skip, and that SpawnNow places on a big spot like a
		/// cart.
		/// </summary>
		private const SemiFunc.itemType VehicleType = (SemiFunc.itemType)14;

		/// <summary>
		/// Generator seen on the last Tick; a different instance means a new scene, and the queue
		/// and tracked sets are cleared.
		/// </summary>
		private static LevelGenerator level;
		private static bool reconciled;
		/// <summary>
		/// Earliest Time.time for the next queued spawn, spaced by the SpawnDelay setting.
		/// </summary>
		private static float nextSpawn;
		private static readonly List<Pending> queue = new List<Pending>();
		// Zuletzt gespawnt, noch nicht in der Liste der lebenden Items.
		private static readonly List<GameObject> fresh = new List<GameObject>();
		// Rückgabe angefangen, noch nicht aus der Liste der lebenden Items entfernt.
		private static readonly HashSet<ItemAttributes> dying = new HashSet<ItemAttributes>();
		private static readonly List<WalkieSet> walkieSets = new List<WalkieSet>();
		/// <summary>
		/// -1 means the running level has not been seen since the last reset.
		/// </summary>
		private static float readyTime = -1f;

		internal static bool SpawnScene {
			get {
				return SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby();
			}
		}

		/// <summary>
		/// True only once the generator has finished and its level equals the run manager's current
		/// level.
		/// </summary>
		internal static bool SceneReady {
			get {
				LevelGenerator instance = LevelGenerator.Instance;
				return instance && instance.Generated
					&& instance.Level == RunManager.instance.levelCurrent;
			}
		}

		internal static bool LevelRunning {
			get {
				return SceneReady && GameDirector.instance
					&& GameDirector.instance.currentState == GameDirector.gameState.Main;
			}
		}

		/// <summary>
		/// Items the mod counts and spawns: physical, not disabled and not power crystals.
		/// </summary>
		internal static bool IsManaged(Item item) {
			return item && item.physicalItem && !item.disabled
				&& item.itemType != SemiFunc.itemType.power_crystal;
		}

		internal static void Tick() {
			// The reference comparison also catches the generator becoming null; tracked items,
			// sets and queue belong to one scene and would be stale afterwards.
			if (!ReferenceEquals(level, LevelGenerator.Instance)) {
				level = LevelGenerator.Instance;
				queue.Clear();
				fresh.Clear();
				dying.Clear();
				walkieSets.Clear();
				readyTime = -1f;
				reconciled = false;
			}
			if (!LevelRunning || !SpawnScene) return;
			if (readyTime < 0f) readyTime = Time.time;
			// Einige Sekunden warten, bevor der physische Bestand abgeglichen wird.
			if (!reconciled && Time.time - readyTime > 2.5f) {
				reconciled = true;
				if (Plugin.RemoveLimit.Value) FillUp();
			}
			// At most one spawn per call; carts are placed at the front of the queue by Enqueue.
			if (queue.Count > 0 && Time.time >= nextSpawn) {
				nextSpawn = Time.time + Plugin.SpawnDelay.Value;
				Pending p = queue[0];
				queue.RemoveAt(0);
				SpawnNow(p);
			}
		}

		/// <summary>
		/// Brings each owned key up to its wanted count. Live counts include queued entries, so a
		/// second call does not queue the same pieces again. Example: 5 owned, loadout 3, 1 live
		/// gives 2 queued entries.
		/// </summary>
		private static void FillUp() {
			int n = 0;
			Dictionary<string, int> live = CountLive();
			foreach (KeyValuePair<string, int> pair in OwnedItems()) {
				Item item = StatsManager.instance.itemDictionary[pair.Key];
				if (item.itemType == VehicleType) continue;
				if (item.itemType == SemiFunc.itemType.cart && SemiFunc.RunIsLobby()) continue;
				int wanted = Wanted(pair.Key, pair.Value);
				for (int i = Value(live, pair.Key); i < wanted; i++) {
					Enqueue(pair.Key, item);
					n++;
				}
			}
			if (n > 0) Plugin.Log.LogInfo(n + " Items ohne Regalplatz werden nachgeliefert.");
		}

		/// <summary>
		/// A negative loadout value keeps the whole stock; otherwise the smaller of owned and
		/// loadout is used, e.g. owned 4 with loadout 6 gives 4.
		/// </summary>
		private static int Wanted(string key, int owned) {
			int keep = Plugin.Loadout.Get(key);
			return keep < 0 ? owned : Mathf.Min(owned, keep);
		}

		private static int Value(Dictionary<string, int> d, string key) {
			int v;
			return d.TryGetValue(key, out v) ? v : 0;
		}

		/// <summary>
		/// Purchase counts above zero for managed items only; keys missing from the item dictionary
		/// are dropped.
		/// </summary>
		private static Dictionary<string, int> OwnedItems() {
			Dictionary<string, int> result = new Dictionary<string, int>();
			StatsManager s = StatsManager.instance;
			foreach (KeyValuePair<string, int> pair in s.itemsPurchased) {
				if (pair.Value <= 0) continue;
				Item item;
				if (s.itemDictionary.TryGetValue(pair.Key, out item) && IsManaged(item)) result[pair.Key] = pair.Value;
			}
			return result;
		}

		// Alle lebenden Items, ohne Duplikate.
		private static List<ItemAttributes> LiveItems() {
			List<ItemAttributes> result = new List<ItemAttributes>();
			HashSet<ItemAttributes> seen = new HashSet<ItemAttributes>();
			// Manager entries are skipped when destroyed, when they have no item asset or when
			// they are marked dying.
			List<ItemAttributes> managed = ItemManager.instance.spawnedItems;
			for (int i = 0; i < managed.Count; i++) {
				if (managed[i] && managed[i].item && !dying.Contains(managed[i]) && seen.Add(managed[i])) result.Add(managed[i]);
			}
			// A fresh object leaves the list once destroyed or once the manager lists it, so it is
			// never counted twice; the reverse loop allows removal while iterating.
			for (int i = fresh.Count - 1; i >= 0; i--) {
				ItemAttributes attributes = fresh[i] ? fresh[i].GetComponent<ItemAttributes>() : null;
				if (!attributes || managed.Contains(attributes)) fresh.RemoveAt(i);
				else if (attributes.item && !dying.Contains(attributes) && seen.Add(attributes)) {
					result.Add(attributes);
				}
			}
			// Ein angetroffenes Bauteil reicht für die vollständige Baugruppe.
			for (int i = 0; i < walkieSets.Count; i++) {
				WalkieSet set = walkieSets[i];
				// Every part is removed first and one surviving part is added back, so a box with
				// two radios counts as one piece.
				result.RemoveAll(set.Parts.Contains);
				ItemAttributes alive = set.FirstAlive();
				if (alive) result.Add(alive);
			}
			return result;
		}

		/// <summary>
		/// Groups a box with every radio that is not in before, so the caller must capture before
		/// while the radios do not yet exist. A box with no new radios is not recorded.
		/// </summary>
		internal static void RegisterWalkies(ItemWalkieBox box, HashSet<ItemWalkieTalkie> before) {
			ItemAttributes attributes = box.GetComponent<ItemAttributes>();
			if (!attributes || !attributes.item) return;
			WalkieSet set = new WalkieSet { Key = attributes.item.name };
			set.Parts.Add(attributes);
			ItemWalkieTalkie[] after = Object.FindObjectsByType<ItemWalkieTalkie>(FindObjectsSortMode.None);
			for (int i = 0; i < after.Length; i++) {
				ItemAttributes member = before.Contains(after[i]) ? null : after[i].GetComponent<ItemAttributes>();
				if (member) set.Parts.Add(member);
			}
			if (set.Parts.Count > 1) walkieSets.Add(set);
		}

		private static WalkieSet SetOf(ItemAttributes attributes) {
			for (int i = 0; i < walkieSets.Count; i++) {
				if (walkieSets[i].Parts.Contains(attributes)) return walkieSets[i];
			}
			return null;
		}

		/// <summary>
		/// Set members count under the box's item name, so radios count as their box.
		/// </summary>
		private static string KeyOf(ItemAttributes attributes) {
			WalkieSet set = SetOf(attributes);
			return set == null ? attributes.item.name : set.Key;
		}

		/// <summary>
		/// Counts live pieces per key and adds queued spawns, so pending pieces already count as
		/// present for Spawn, FillUp and the snapshot.
		/// </summary>
		private static Dictionary<string, int> CountLive() {
			Dictionary<string, int> result = new Dictionary<string, int>();
			foreach (ItemAttributes a in LiveItems()) {
				string key = KeyOf(a);
				result[key] = Value(result, key) + 1;
			}
			for (int i = 0; i < queue.Count; i++) {
				result[queue[i].Key] = Value(result, queue[i].Key) + 1;
			}
			return result;
		}

		internal static Snapshot BuildSnapshot() {
			Snapshot snapshot = new Snapshot();
			snapshot.Pending = queue.Count;
			snapshot.ToCart = Plugin.PreferCart.Value;
			snapshot.CanSpawn = SpawnScene && LevelRunning;
			// Outside level and lobby, every live count is zero.
			Dictionary<string, int> live = SpawnScene ? CountLive() : new Dictionary<string, int>();
			foreach (KeyValuePair<string, int> pair in OwnedItems()) {
				RowState r = new RowState();
				r.Key = pair.Key;
				r.Owned = pair.Value;
				r.Live = Value(live, pair.Key);
				int keep = Plugin.Loadout.Get(pair.Key);
				// Mehr als der aktuelle Bestand ist gleichbedeutend mit dem ganzen Bestand.
				r.Target = keep >= pair.Value ? -1 : keep;
				snapshot.Rows.Add(r);
			}
			return snapshot;
		}

		/// <summary>
		/// Returns {code, count}. Ops 1, 3 and 4 need a running level or lobby and otherwise return
		/// code 5 with no change. Op 1 spawns value pieces of key when value is positive and
		/// otherwise stows -value pieces. Unknown ops return code 0.
		/// </summary>
		internal static int[] Handle(int op, string key, int value) {
			switch (op) {
				case Op.Live: {
					if (!SpawnScene || !LevelRunning) return Result(Msg.WrongPlace, 0);
					return value > 0 ? Spawn(key, value) : Stow(key, -value);
				}
				case Op.SpawnAll: {
					if (!SpawnScene || !LevelRunning) return Result(Msg.WrongPlace, 0);
					return Spawn(null, int.MaxValue);
				}
				case Op.StowAll: {
					if (!SpawnScene || !LevelRunning) return Result(Msg.WrongPlace, 0);
					return Stow(null, int.MaxValue);
				}
				case Op.Target: {
					// Op 2 sets the loadout for one owned key; a value at or above the owned count
					// is stored as -1, e.g. owned 3 and value 5 stores -1.
					int owned = Value(OwnedItems(), key ?? "");
					if (owned <= 0) return Result(Msg.Nothing, 0);
					Plugin.Loadout.Set(key, value >= owned ? -1 : value);
					return Result(Msg.None, 0);
				}
				case Op.TargetFromLive: {
					if (!SpawnScene) return Result(Msg.WrongPlace, 0);
					// Op 5 stores the current live counts as the loadout, with -1 where live
					// already covers the owned count; carts are skipped in the lobby.
					Dictionary<string, int> live = CountLive();
					var d = new Dictionary<string, int>();
					foreach (KeyValuePair<string, int> pair in OwnedItems()) {
						if (SemiFunc.RunIsLobby()
							&& StatsManager.instance.itemDictionary[pair.Key].itemType
								== SemiFunc.itemType.cart) continue;
						int now = Value(live, pair.Key);
						d[pair.Key] = now >= pair.Value ? -1 : now;
					}
					Plugin.Loadout.SetMany(d);
					return Result(Msg.Saved, 0);
				}
				case Op.TargetAll:
					Plugin.Loadout.Clear();
					return Result(Msg.Saved, 0);
				// Op 7 sets every owned key to a loadout of 0.
				case Op.TargetNone: {
					var d = new Dictionary<string, int>();
					foreach (KeyValuePair<string, int> pair in OwnedItems()) d[pair.Key] = 0;
					Plugin.Loadout.SetMany(d);
					return Result(Msg.Saved, 0);
				}
				case Op.Destination:
					Plugin.PreferCart.Value = value != 0;
					return Result(Msg.None, 0);
			}
			return Result(Msg.None, 0);
		}

		private static int[] Result(int code, int n) {
			return new[] { code, n };
		}

		/// <summary>
		/// With key null, every key except the vehicle type is handled. Amount caps pieces per
		/// key, not in total, and the missing count ignores the loadout. Example: owned 4, live 1,
		/// amount 2 queues 2. Code 3 means nothing was queued; otherwise code 1 comes with the
		/// count.
		/// </summary>
		private static int[] Spawn(string key, int amount) {
			int n = 0;
			Dictionary<string, int> live = CountLive();
			foreach (KeyValuePair<string, int> pair in OwnedItems()) {
				if (key != null && pair.Key != key) continue;
				Item item = StatsManager.instance.itemDictionary[pair.Key];
				if (key == null && item.itemType == VehicleType) continue;
				int missing = pair.Value - Value(live, pair.Key);
				for (int i = 0; i < missing && i < amount; i++) {
					Enqueue(pair.Key, item);
					n++;
				}
			}
			return n == 0 ? Result(Msg.Nothing, 0) : Result(Msg.Spawning, n);
		}

		private static void Enqueue(string key, Item item) {
			Pending p = new Pending { Key = key, Item = item };
			// Wagen zuerst, damit nachfolgende Items darin landen können.
			if (item.itemType == SemiFunc.itemType.cart) queue.Insert(0, p);
			else queue.Add(p);
		}

		/// <summary>
		/// Cancels queued spawns from the back first, then removes live pieces until amount is
		/// reached; with key null only owned keys are touched. Pieces that cannot be removed right
		/// now count as busy.
		/// </summary>
		private static int[] Stow(string key, int amount) {
			int n = 0;
			int busy = 0;
			// Noch nicht gespawnte Ladungen zuerst.
			for (int i = queue.Count - 1; i >= 0 && n < amount; i--) {
				if (key != null && queue[i].Key != key) continue;
				queue.RemoveAt(i);
				n++;
			}
			List<ItemAttributes> live = LiveItems();
			Vector3 home = Truck.Center;
			// Wagen zuletzt, sonst nach Abstand zum Truck.
			live.Sort((a, b) => {
				// Carts come last so items inside them can be removed first, because CanStow
				// refuses a cart that holds items not marked dying.
				bool cartA = IsCart(a), cartB = IsCart(b);
				if (cartA != cartB) return cartA ? 1 : -1;
				return (a.transform.position - home).sqrMagnitude
					.CompareTo((b.transform.position - home).sqrMagnitude);
			});
			Dictionary<string, int> owned = OwnedItems();
			for (int i = 0; i < live.Count && n < amount; i++) {
				string itemKey = KeyOf(live[i]);
				if ((key != null && itemKey != key) || (key == null && !owned.ContainsKey(itemKey))) continue;
				if (StowOne(live[i])) n++;
				else busy++;
			}
			// With something stowed, code 4 reports busy pieces only when key is null; otherwise
			// code 2 comes with the count. With nothing stowed, code 4 is returned if any piece
			// was busy, else code 3.
			if (n > 0) return busy > 0 && key == null ? Result(Msg.Kept, busy) : Result(Msg.Stowed, n);
			return busy > 0 ? Result(Msg.Kept, busy) : Result(Msg.Nothing, 0);
		}

		private static bool IsCart(ItemAttributes a) {
			return a.GetComponent<PhysGrabCart>();
		}

		/// <summary>
		/// A set is removed whole or not at all; if any existing part is busy, nothing is removed.
		/// </summary>
		private static bool StowOne(ItemAttributes attributes) {
			WalkieSet set = SetOf(attributes);
			if (set == null) {
				if (!CanStow(attributes)) return false;
				Remove(attributes);
				return true;
			}
			// Alle Teile auf einmal; der Zusammenschluss endet danach mit seinen Teilen.
			for (int i = 0; i < set.Parts.Count; i++) {
				if (set.Parts[i] && !CanStow(set.Parts[i])) return false;
			}
			for (int i = 0; i < set.Parts.Count; i++) {
				if (set.Parts[i]) Remove(set.Parts[i]);
			}
			walkieSets.Remove(set);
			return true;
		}

		/// <summary>
		/// Refuses an object without PhysGrabObject, one that is held, equipped or being equipped,
		/// a vehicle with someone seated, a radio in use, or a cart holding items not already
		/// dying.
		/// </summary>
		private static bool CanStow(ItemAttributes attributes) {
			PhysGrabObject obj = attributes.GetComponent<PhysGrabObject>();
			if (!obj) return false;
			if (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0) return false;
			ItemEquippable eq = attributes.GetComponent<ItemEquippable>();
			if (eq && (eq.IsEquipped() || Priv.Get<bool>(Priv.Equipping, eq))) return false;
			ItemVehicle veh = attributes.GetComponent<ItemVehicle>();
			if (veh && Priv.Get<bool>(Priv.VehicleSeated, veh)) return false;
			ItemWalkieTalkie walkie = attributes.GetComponent<ItemWalkieTalkie>();
			if (walkie && (walkie.someoneInThisWalkie || walkie.walkiesBeingUsed)) return false;
			PhysGrabCart cart = attributes.GetComponent<PhysGrabCart>();
			if (cart) {
				List<PhysGrabObject> inside = Priv.Get<List<PhysGrabObject>>(Priv.CartItems, cart);
				if (inside != null) {
					for (int i = 0; i < inside.Count; i++) {
						if (inside[i] && inside[i] != obj) {
							ItemAttributes stored = inside[i].GetComponent<ItemAttributes>();
							if (!stored || !dying.Contains(stored)) return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Battery state is saved first and the instance name is read before the object is
		/// destroyed. Marking it dying drops it from live counts at once, and its name is then
		/// removed from the stats list of taken names.
		/// </summary>
		private static void Remove(ItemAttributes attributes) {
			ItemBattery battery = attributes.GetComponent<ItemBattery>();
			if (battery && Priv.SaveBattery != null) Priv.SaveBattery.Invoke(battery, null);
			string instanceName = Priv.Get<string>(Priv.InstanceName, attributes);
			dying.Add(attributes);
			attributes.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
			List<string> taken = Priv.Get<List<string>>(Priv.TakenNames, StatsManager.instance);
			if (taken != null && !string.IsNullOrEmpty(instanceName)) taken.Remove(instanceName);
		}

		/// <summary>
		/// Carts and the vehicle type go to a big spot turned to the truck's yaw. Pocket carts go to
		/// the truck floor, as does everything else when cart preference is off or no cart spot is
		/// free. Successful spawns go to fresh, so they count before the item manager lists them.
		/// </summary>
		private static void SpawnNow(Pending p) {
			if (!p.Item) return;
			SemiFunc.itemType type = p.Item.itemType;
			bool big = type == SemiFunc.itemType.cart || type == VehicleType;
			Vector3 position;
			if (big) position = Truck.BigSpot(type == VehicleType);
			else if (type == SemiFunc.itemType.pocket_cart
				|| !Plugin.PreferCart.Value || !CartSpot(out position)) {
				position = Truck.FloorSpot();
			}
			Quaternion rotation = Quaternion.Euler(0f, big ? Truck.Yaw : Random.Range(0f, 360f), 0f)
				* p.Item.spawnRotationOffset;
			GameObject go = Items.SpawnItem(p.Item, position, rotation);
			if (go) fresh.Add(go);
			else Plugin.Log.LogWarning("Item konnte nicht gespawnt werden: " + p.Key);
		}

		// Freie Stelle im Inneren eines nahen, aufrecht stehenden Wagens.
		private static bool CartSpot(out Vector3 position) {
			position = Vector3.zero;
			PhysGrabCart[] carts = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
			Vector3 home = Truck.Center;
			List<PhysGrabCart> usable = new List<PhysGrabCart>();
			for (int i = 0; i < carts.Length; i++) {
				// Skips small carts, carts tilted so that up.y is below 0.8, and carts being
				// removed.
				if (carts[i].isSmallCart || carts[i].transform.up.y < 0.8f) continue;
				ItemAttributes attributes = carts[i].GetComponent<ItemAttributes>();
				if (attributes && dying.Contains(attributes)) continue;
				usable.Add(carts[i]);
			}
			usable.Sort((a, b) => (a.transform.position - home).sqrMagnitude
				.CompareTo((b.transform.position - home).sqrMagnitude));
			for (int i = 0; i < usable.Count; i++) {
				Transform cavity = Priv.Get<Transform>(Priv.CartInside, usable[i]);
				if (!cavity) continue;
				Vector3 scale = cavity.lossyScale;
				// Up to 8 random tries per cart, nearest cart first: up to 0.3 of the cavity scale
				// off center on x and z, 0.2 above half its height, taken only if a 0.15 sphere
				// touches no solid or player.
				for (int t = 0; t < 8; t++) {
					// Wandabstand, die Wände liegen innerhalb des Innenrands.
					Vector3 local = new Vector3(Random.Range(-0.3f, 0.3f) * scale.x, 0f,
						Random.Range(-0.3f, 0.3f) * scale.z);
					Vector3 candidate = cavity.position + cavity.rotation * local
						+ Vector3.up * (scale.y * 0.5f + 0.2f);
					if (!Physics.CheckSphere(candidate, 0.15f, Truck.SolidMask | Truck.PlayerMask,
						QueryTriggerInteraction.Ignore)) {
						position = candidate;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// On the host in level or lobby, rewrites the manager's purchased list. Each key is capped
		/// by maxAmount unless it is managed and the limit is removed, then by the loadout. When
		/// another limit mod is present and the limit is removed, the count is also capped by the
		/// free volumes of its type, used up in dictionary order. Example: 3 owned and 2 free
		/// volumes gives 2 and leaves 0.
		/// </summary>
		internal static void RebuildPurchased(ItemManager manager) {
			if (SemiFunc.IsNotMasterClient() || !SpawnScene) return;
			bool lobby = SemiFunc.RunIsLobby();
			StatsManager stats = StatsManager.instance;
			Dictionary<SemiFunc.itemVolume, int> free = null;
			if (Plugin.OtherLimitMod && Plugin.RemoveLimit.Value) {
				free = new Dictionary<SemiFunc.itemVolume, int>();
				for (int i = 0; i < manager.itemVolumes.Count; i++) {
					free.TryGetValue(manager.itemVolumes[i].itemVolume, out int count);
					free[manager.itemVolumes[i].itemVolume] = count + 1;
				}
			}
			List<Item> purchased = new List<Item>();
			foreach (KeyValuePair<string, int> pair in stats.itemsPurchased) {
				Item item;
				if (!stats.itemDictionary.TryGetValue(pair.Key, out item) || !item || item.disabled) continue;
				// Power crystals are kept only in the lobby, carts only outside it.
				if (item.itemType == SemiFunc.itemType.power_crystal && !lobby) continue;
				if (item.itemType == SemiFunc.itemType.cart && lobby) continue;
				bool managed = IsManaged(item);
				int n = Mathf.Max(0, pair.Value);
				if (!managed || !Plugin.RemoveLimit.Value) n = Mathf.Min(n, item.maxAmount);
				if (managed) n = Mathf.Min(n, Wanted(pair.Key, n));
				if (free != null && managed) {
					free.TryGetValue(item.itemVolume, out int avail);
					n = Mathf.Min(n, avail);
					free[item.itemVolume] = avail - n;
				}
				for (int i = 0; i < n; i++) purchased.Add(item);
			}
			manager.purchasedItems.Clear();
			manager.purchasedItems.AddRange(purchased);
		}
	}
}
