using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Moderation;

/// <summary>
/// What the host's house holds right now, and the ways of taking some of it away.
///
/// Counted where the game counts it: every ItemAttributes on the level — on the ground, in a
/// slot, in someone's hand — since the game keeps one of each on a level
/// whatever the run has of it. Owned comes from the run's own record of what it bought, which
/// is what the game shows on the stats screen. Stats are read at most twice a second.
/// </summary>
internal static class AdminItems
{
	static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName = AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");
	static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamIdOf = AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");
	static readonly AccessTools.FieldRef<ItemEquippable, int> SpotIndex = AccessTools.FieldRefAccess<ItemEquippable, int>("inventorySpotIndex");

	// Kinds a run must never be emptied of.
	static readonly HashSet<string> KeepOne = new() { "Item Cart Medium", "Item Power Crystal" };

	/// <summary>How many of a kind a run must keep, whatever is asked of it.</summary>
	internal static int MinimumOf(string key) => KeepOne.Contains(key) ? 1 : 0;

	/// <summary>Which copies go, and in what order of preference: the spare ones first, then the loose ones;
	/// the ones someone is holding or wearing go only when asked to include those, and then held before worn.</summary>
	internal enum Use { Spare, Loose, Held, InSlot }

	/// <summary>The first <paramref name="count"/> copies worth taking: positions into the ordered list,
	/// filling from spare through loose and held to worn, and never emptying the run of a kind that
	/// must keep one.</summary>
	internal static List<int> Pick(IList<Use> copies, int count, bool slotsToo, int keep)
	{
		List<int> picked = new();
		// keep is counted against every copy, eligible or not, and a negative result picks
		// nothing. Example: copies Spare, Loose, InSlot, count 5, keep 1, slots excluded: take is
		// min(5, 2) = 2, so positions 0 and 1.
		int take = Math.Min(count, copies.Count - keep);
		foreach (Use want in new[] { Use.Spare, Use.Loose, Use.Held, Use.InSlot })
		{
			// This stop relies on the enum's declaration order, so Held and InSlot must stay last.
			if (want >= Use.Held && !slotsToo) break;
			for (int i = 0; i < copies.Count && picked.Count < take; i++)
				if (copies[i] == want) picked.Add(i);
		}
		return picked;
	}
	internal sealed class Stock
	{
		internal string Key;
		internal string Name;
		internal int OnLevel;   // existing right now: on the ground, in a slot, in hand
		internal int Owned;     // what the run counts as bought (itemsPurchased)
		internal int InSlots;   // of those, how many are equipped on someone
		internal int Held;      // of those, how many someone is holding as it stands
		internal string Holders = ""; // who, comma separated; only for those worn
	}

	static float _cachedAt = -10f;
	static List<Stock> _cached;
	static bool _cachedDemo;

	static bool InShop => SemiFunc.RunIsShop();
	internal static bool Usable => !SemiFunc.MenuLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsLobbyMenu() && StatsManager.instance != null;

	/// <summary>Everything on this level: on the ground, held or worn, less what is already being removed.</summary>
	static List<ItemAttributes> OnThisLevel()
	{
		HashSet<ItemAttributes> all = new();
		if (InShop) // the shop owns what it sells: nothing there counts
			return all.ToList();
		foreach (var found in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
			all.Add(found);
		foreach (var spawned in ItemManager.instance?.spawnedItems ?? new List<ItemAttributes>())
			if (spawned != null)
				all.Add(spawned);
		// Destroyed objects compare equal to null in Unity, so dropping them keeps Leaving from
		// growing.
		Leaving.RemoveWhere(i => i == null);
		return all.Where(i => i.item != null && !Leaving.Contains(i)).ToList();
	}

	/// <summary>The catalogue's name; the key itself where the catalogue does not know it.</summary>
	internal static string DisplayName(string key) =>
		AdminCatalog.Items().FirstOrDefault(e => e.Key == key)?.Name ?? key;

	static string NameOf(string key, Dictionary<string, string> names) =>
		names.TryGetValue(key, out string name) ? name : key.StartsWith("Item ", StringComparison.Ordinal) ? key.Substring(5) : key;

	internal static List<Stock> Scan()
	{
		// Unscaled time keeps the half-second cache ageing while the game is paused; writes set
		// _cachedAt to -10 to force a rebuild.
		if (_cached != null && !_cachedDemo && Time.unscaledTime - _cachedAt < 0.5f) return _cached;
		_cachedAt = Time.unscaledTime;
		_cachedDemo = false;
		_cached = Real();
		return _cached;
	}

	static List<Stock> Real()
	{
		Dictionary<string, Stock> stock = new();
		if (!Usable) return new List<Stock>();
		Dictionary<string, string> names = new();
		Stock Of(string key)
		{
			if (!stock.TryGetValue(key, out var s)) { s = new Stock { Key = key, Name = NameOf(key, names) }; stock[key] = s; }
			return s;
		}
		// Names are filled before any Of call, because Of reads them when it creates an entry.
		foreach (var entry in AdminCatalog.Items()) names[entry.Key] = entry.Name;
		// what is on the level
		foreach (var item in OnThisLevel())
		{
			Stock s = Of(item.item.name);
			s.OnLevel++;
			var equippable = item.GetComponent<ItemEquippable>();
			var grab = item.GetComponent<PhysGrabObject>();
			if (grab != null && grab.grabbed) s.Held++;
			if (equippable != null && equippable.IsEquipped())
			{
				s.InSlots++;
				// a handle has to name whoever is wearing one: a run full of medkits is otherwise one number
				var keeper = equippable.GetOwnerPlayerAvatar();
				string keeperName = keeper != null ? Guard.Guard.Trim(SemiFunc.PlayerGetName(keeper)) : "?";
				// Each wearer is listed only once.
				s.Holders = s.Holders.Length == 0 ? keeperName : s.Holders.Contains(keeperName) ? s.Holders : s.Holders + ", " + keeperName;
			}
		}
		// what the run says it has bought, whether or not any are lying about
		foreach (var recorded in StatsManager.instance.itemsPurchased)
			if (recorded.Value > 0 && StatsManager.instance.itemDictionary.TryGetValue(recorded.Key, out Item kind) && kind != null && kind.physicalItem)
				Of(recorded.Key).Owned = recorded.Value;
		// Largest kinds first, by whichever of present or bought is higher; ties go by name,
		// ignoring case.
		return stock.Values.OrderByDescending(s => Math.Max(s.OnLevel, s.Owned)).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>Removes up to <paramref name="count"/> items of one kind from the level and the run.
	/// Spare copies in the save go first, then what lies on the ground; what is held or worn goes only
	/// when asked to, and worn ones are unequipped before they are destroyed.</summary>
	internal static int Remove(string key, int count, bool slotsToo)
	{
		if (!Usable || string.IsNullOrEmpty(key) || count <= 0) return 0;
		var stats = StatsManager.instance;
		var onLevel = OnThisLevel().Where(i => i.item.name == key).ToList();
		// One unnamed copy aborts the whole removal, since inUse and the save lookup both key on
		// instance names.
		if (onLevel.Any(i => string.IsNullOrEmpty(InstanceName(i)))) return 0; // can't forget one in the save without its instance name
		HashSet<string> inUse = new(onLevel.Select(i => InstanceName(i)).Where(n => !string.IsNullOrEmpty(n)));
		int owned = SemiFunc.StatGetItemsPurchased(key);
		// Bought copies that are not on the level are the spare ones. Example: 5 bought and 3 on
		// the level gives 2 spare.
		int banked = Math.Max(0, owned - onLevel.Count);
		var bankedNames = stats.item.Keys.Where(k => k.StartsWith(key + "/", StringComparison.Ordinal) && !inUse.Contains(k)).Take(banked).ToList();
		while (bankedNames.Count < banked) bankedNames.Add(""); // bought copies with no named entry in the save
		List<Use> wearing = new();
		// Spare positions come first, then the level copies in onLevel order; the loop below maps
		// each chosen index back by that split.
		foreach (var _ in bankedNames) wearing.Add(Use.Spare);
		foreach (var item in onLevel)
		{
			var component = item.GetComponent<ItemEquippable>();
			var grab = item.GetComponent<PhysGrabObject>();
			wearing.Add(component != null && component.IsEquipped() ? Use.InSlot : grab != null && grab.grabbed ? Use.Held : Use.Loose);
		}
		var chosen = Pick(wearing, count, slotsToo, MinimumOf(key)); // never the last Medium Cart or the last Power Crystal
		if (chosen.Count == 0) return 0;
		List<ItemAttributes> physical = new();
		// Copies on the level beyond what the run counts as bought are taken out without lowering the purchase count.
		int carried = Math.Max(0, onLevel.Count - owned);
		// Example: 2 bought and 3 on the level gives carried 1, so the first level copy chosen
		// keeps itemsPurchased as it is and later ones lower it.
		foreach (int at in chosen)
			if (at < bankedNames.Count) { Forget(key, bankedNames[at], true); }
			else
			{
				var held = onLevel[at - bankedNames.Count];
				// while we wait for holders to let go the item must not count twice
				Forget(key, InstanceName(held), carried-- <= 0);
				Leaving.Add(held);
				physical.Add(held);
			}
		_cachedAt = -10f;
		var runner = LateJoinPlus.Join.JoinQueue.Runner;
		if (runner != null)
			runner.StartCoroutine(RemoveObjects(physical));
		else
		{
			physical.ForEach(Destroy);
			Saved();
		}
		return chosen.Count;
	}

	/// <summary>
	/// Takes one copy out of the save; bought says whether the purchase count falls as well.
	/// </summary>
	static void Forget(string key, string name, bool bought)
	{
		var stats = StatsManager.instance;
		// An empty name is a bought copy with no save entry, so only the purchase count changes.
		bool known = !string.IsNullOrEmpty(name) && stats.item.ContainsKey(name);
		if (bought && known) { stats.ItemRemove(name); return; }
		if (known) { stats.item.Remove(name); stats.itemStatBattery.Remove(name); }
		if (bought && stats.itemsPurchased.TryGetValue(key, out int total))
		{
			// A count that would reach zero removes the key instead of storing 0.
			if (total > 1) stats.itemsPurchased[key] = total - 1;
			else stats.itemsPurchased.Remove(key);
		}
	}

	/// <summary>Unequips worn items before destroying them, pausing after releases and every ten
	/// destroyed, and saves at the end.</summary>
	static IEnumerator RemoveObjects(List<ItemAttributes> items)
	{
		bool released = false;
		foreach (var item in items)
			if (item != null && Release(item)) released = true;
		// One wait after all the releases lets the unequips settle before anything is destroyed.
		if (released) yield return new WaitForSecondsRealtime(0.6f);
		int done = 0;
		foreach (var item in items)
		{
			// Checked again in case a copy is still equipped when its turn comes.
			if (item != null && Release(item)) yield return new WaitForSecondsRealtime(0.6f);
			Destroy(item);
			// A short pause after every tenth destroy spreads a large removal over several frames.
			if (++done % 10 == 0) yield return new WaitForSecondsRealtime(0.1f);
		}
		Saved();
	}

	/// <summary>Puts it down where it stands and drops it from the inventory other clients hold of it,
	/// so their game stops counting it as theirs. True if anything went down.</summary>
	static bool Release(ItemAttributes item)
	{
		var equippable = item.GetComponent<ItemEquippable>();
		if (equippable == null || !equippable.IsEquipped()) return false;
		var keeper = equippable.GetOwnerPlayerAvatar();
		if (keeper != null)
		{
			// Clears the slot in the saved inventory, by steam ID and slot index, before the
			// unequip.
			StatsManager.instance.PlayerInventoryUpdate(SteamIdOf(keeper), "", SpotIndex(equippable), true);
			equippable.ForceUnequip(keeper.transform.position + Vector3.up, keeper.physGrabber.photonView.ViewID);
		}
		else
			equippable.ForceUnequip(equippable.transform.position, -1);
		return true;
	}

	static void Destroy(ItemAttributes item)
	{
		if (item == null) return;
		// Errors are logged and swallowed so the rest of the batch and the save still go ahead.
		try { item.GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject(); }
		catch (Exception ex) { Log.Debug($"Removing an item: {ex.Message}"); }
	}

	static void Saved()
	{
		try { StatsManager.instance?.SaveFileSave(); }
		catch (Exception ex) { Log.Debug($"Saving after removing items: {ex.Message}"); }
		_cachedAt = -10f;
		Hub.Notify();
	}
	// Being removed but still present: they leave the lists here, so the counts agree meanwhile
	static readonly HashSet<ItemAttributes> Leaving = new();
}
