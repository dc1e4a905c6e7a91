/*
 * Lets animals with consume lists walk to troughs or approved feed containers and eat from them
 * when the game's own food search comes up empty. A Harmony postfix on
 * `MonsterAI.UpdateConsumeItem` runs `Update`, which checks eligibility and calls `Choose` to pick
 * a source and a standing spot. It then calls `Approach` each frame to move, face the container
 * and finally hand the food off through `TakeTransport.Request`. Each animal's progress is kept in
 * `Meals`, and a working approach bearing for each container is kept in `Sides`, so later animals
 * try that side first. The `Awake` patch and `TrackLoaded` register animals with `TakeTransport`.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Shepherd.Feeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding;

/// <summary>Drives the adopted feed-source search and walk over Shepherd's approved containers.</summary>
public static class TroughEating
{
	/// <summary>
	/// The animal must face the container to within this many degrees before food is requested.
	/// </summary>
	const float EatAngle = 20f;
	/// <summary>
	/// Holds at most one pending meal per animal. A ConditionalWeakTable does not keep its keys
	/// alive, so destroyed animals drop out without cleanup.
	/// </summary>
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, Meal> Meals = new();
	/// <summary>
	/// A `Bearing` of 0 means no side is stored yet, which is why `ReachableSpot` saves a 0°
	/// bearing as 360°.
	/// </summary>
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Container, GoodSide> Sides = new();
	/// <summary>
	/// These are the layers the `DirectSpot` raycast treats as obstacles.
	/// </summary>
	static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

	/// <summary>
	/// `Since` starts the give-up clock and `Checked` throttles route rechecks. `Direct` selects
	/// `MoveAndAvoid` instead of path-following `MoveTo`.
	/// </summary>
	sealed class Meal
	{
		public Container Source;
		public ItemDrop Food;
		public float Since;
		public Vector3 Spot;
		public float Checked;
		public bool Direct;
	}

	sealed class GoodSide
	{
		public float Bearing;
	}

	[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
	static class Consume
	{
		[HarmonyPostfix, HarmonyPriority(Priority.Low)]
		static void Postfix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
		{
			// The game's own consume logic already found food, so any meal in progress is dropped
			// and the two searches never both steer the animal.
			if (__result) { Meals.Remove(__instance); return; }
			if (!NativeFeeding.FeedingActive || !Wants(__instance)) return;
			__result = NativeFeeding.Run("trough eating", (call) => Update(call.Item1, call.Item2), (__instance, dt), false);
		}
	}

	static bool Wants(MonsterAI ai)
	{
		// The animal needs something it can eat. A new search starts only when the search timer
		// reads exactly zero, but an existing meal keeps running on every call.
		return ai.m_consumeItems != null && ai.m_consumeItems.Count > 0
			&& (ai.m_consumeSearchTimer == 0f || Meals.TryGetValue(ai, out _));
	}

	static bool Update(MonsterAI ai, float dt)
	{
		// Food already requested but not yet transferred ends the meal, so nothing is requested
		// twice.
		if (!Eligible(ai) || TakeTransport.HasPending(ai.m_nview)) { Meals.Remove(ai); return false; }
		// A new source is picked only on search frames. Between them the stored meal is followed.
		if (ai.m_consumeSearchTimer == 0f) Choose(ai);
		return Meals.TryGetValue(ai, out var meal) && Approach(ai, meal, dt);
	}

	static bool Eligible(MonsterAI ai)
	{
		var tameable = ai.m_tamable;
		var character = ai.m_character;
		// Only the client that owns the animal's network view drives it.
		if (character == null || ai.m_nview == null || !ai.m_nview.IsValid() || !ai.m_nview.IsOwner()) return false;
		// Without a `Tameable` the animal is handled as a young one. Its hunger comes from
		// `YoungFeeding.Due`, and the `NoHunger` setting suppresses that hunger only for tamed
		// animals.
		if (tameable == null) {
			var tamed = character.IsTamed();
			var due = YoungFeeding.Due(ai) && (!tamed || !ShepherdSettings.NoHunger.Value);
			return FeedingRules.EligibleYoung(new AnimalFacts(
					tamed, false, false, due, character.IsDead(),
					NativeFeeding.AnimalDisallowed(Herd.PrefabName(character))),
				ShepherdSettings.FeedWild.Value,
				ai.GetComponent<Growup>() != null,
				YoungFeeding.Supports(ai));
		}
		return FeedingRules.Eligible(new AnimalFacts(
				character.IsTamed(), Herd.IsBeingTamed(tameable), true, tameable.IsHungry(), character.IsDead(),
				NativeFeeding.AnimalDisallowed(Herd.PrefabName(character))),
			ShepherdSettings.FeedWild.Value);
	}

	static void Choose(MonsterAI ai)
	{
		// Candidates are keyed by their index in `FeedSources.All` as a string. Troughs use
		// `FeederRange` and other containers use `ContainerRange`. Other containers also need
		// `ContainerFeeding` to be on and must count as feed containers.
		Meals.Remove(ai);
		var center = ai.transform.position;
		var reach = HusbandryCompanionSettings.FeederRange.Value;
		var ownFeed = ShepherdSettings.ContainerFeeding.Value;
		var radius = ShepherdSettings.ContainerRange.Value;
		var sources = new Dictionary<string, (Container, ItemDrop)>();
		var candidates = new List<FeedCandidate>();
		var all = FeedSources.All;
		for (var i = 0; i < all.Count; i++) {
			var source = all[i];
			if (!FeedSources.IsUsable(source)) continue;
			var trough = TroughPieces.IsTrough(source);
			var limit = trough ? reach : radius;
			var distance = (source.transform.position - center).sqrMagnitude;
			// This compares squared distances. With a reach of 5, a source at squared distance 30
			// is skipped because 30 > 25.
			if (distance > limit * limit) continue;
			if (!trough && !(ownFeed && FeedSources.IsFeedContainer(source))) continue;
			var food = FoodIn(source, ai);
			if (food == null) continue;
			var id = i.ToString();
			sources[id] = (source, food);
			candidates.Add(new FeedCandidate(id, trough ? FeederKind.Trough : FeederKind.Container, distance, food.gameObject.name));
		}

		var spot = default(Vector3);
		// The `spot` variable is captured and overwritten by every `ReachableSpot` call the
		// predicate makes.
		var candidate = FeedSearch.Choose(candidates, candidate => ReachableSpot(ai, sources[candidate.Id].Item1, out spot));
		var direct = false;
		if (candidate is null) {
			// When no ring spot has a path, sources are tried nearest first. A wall-reach spot
			// wins over a straight walk, and `direct` is set only when `DirectSpot` supplied the
			// spot.
			candidates.Sort((a, b) => a.DistanceSquared.CompareTo(b.DistanceSquared));
			foreach (var item in candidates) {
				var source = sources[item.Id].Item1;
				var wall = WallSpot(ai, source, out spot);
				if (!wall && !DirectSpot(ai, source, out spot)) continue;
				candidate = item;
				direct = !wall;
				break;
			}
		}
		if (candidate is not null) Meals.Add(ai, new Meal {
			Source = sources[candidate.Id].Item1,
			Food = sources[candidate.Id].Item2,
			Since = Time.time,
			Spot = spot,
			Checked = Time.time,
			Direct = direct
		});
	}

	static bool WallSpot(MonsterAI ai, Container source, out Vector3 spot)
	{
		// A footing is good when it is within horizontal and vertical reach of the container and
		// `FeedWalls.From` accepts it from that point.
		bool Reach(Vector3 footing) =>
			FeedMath.InReach(Utils.DistanceXZ(footing, source.transform.position), FeedSources.SourceRadius,
				ai.m_character.GetRadius(), ShepherdSettings.MoveProximity.Value,
				source.transform.position.y - footing.y) && FeedWalls.From(ai, source, footing, true);
		// `spot` is set before any early return, so callers always get the plain stand-off point
		// on failure.
		spot = Spot(ai, source);
		// Reaching through walls applies only when animals must move and the setting is positive.
		if (!ShepherdSettings.RequireMove.Value || ShepherdSettings.ReachThroughWalls.Value <= 0f) return false;
		if (Reach(ai.transform.position)) return true;
		var path = new List<Vector3>();
		if (Pathfinding.instance == null
			|| !Pathfinding.instance.GetPath(ai.transform.position, spot, path, ai.m_pathAgentType, false, true, false)
			|| path.Count == 0 || !Reach(path[path.Count - 1])) { return false; }
		// The animal stands at the end of the computed path, not at the stand-off point itself.
		spot = path[path.Count - 1];
		return true;
	}

	/// <summary>The direct line from the animal to its feed must cross nothing but the container.</summary>
	static bool DirectSpot(MonsterAI ai, Container source, out Vector3 spot)
	{
		spot = Spot(ai, source);
		var from = ai.transform.position;
		// Only a path's existence is needed here, so no point list is passed.
		if (!FeedMath.MayWalkDirect(Utils.DistanceXZ(from, spot), spot.y - from.y)) return false;
		if (Pathfinding.instance == null
			|| !Pathfinding.instance.GetPath(from, spot, null, ai.m_pathAgentType, false, true, false))
			return false;
		var lift = Vector3.up * 0.5f;
		var ours = source.transform;
		// The ray is lifted 0.5 up to clear the ground. Any solid hit that is neither part of this
		// container nor a character blocks the straight line.
		foreach (var hit in Physics.RaycastAll(from + lift, spot + lift - (from + lift),
			Vector3.Distance(from, spot), SolidMask, QueryTriggerInteraction.Ignore)) {
			if (!hit.collider.transform.IsChildOf(ours) && hit.collider.GetComponentInParent<Character>() == null)
				return false;
		}
		return true;
	}

	static ItemDrop FoodIn(Container source, MonsterAI ai)
	{
		// Entries are deduplicated by prefab name in consume-list order. Entries with no shared
		// item name are skipped, because containers are searched by that name.
		var byName = new Dictionary<string, ItemDrop>();
		var options = new List<string>();
		foreach (var item in ai.m_consumeItems) {
			if (item == null || item.gameObject == null) continue;
			if (item.m_itemData?.m_shared is null || string.IsNullOrEmpty(item.m_itemData.m_shared.m_name)) continue;
			if (byName.ContainsKey(item.gameObject.name)) continue;
			byName[item.gameObject.name] = item;
			options.Add(item.gameObject.name);
		}
		var chosen = FeedingRules.FirstFood(options,
			name => FeedSources.Holds(source, byName[name].m_itemData.m_shared.m_name),
			NativeFeeding.DisallowedFeed);
		return chosen is null ? null : byName[chosen];
	}

	static Vector3 Spot(MonsterAI ai, Container source)
	{
		// Gives the point at stand-off distance from the container, on the horizontal line toward
		// the animal. An animal standing at the centre gets the world-forward side.
		var sourcePosition = source.transform.position;
		var away = ai.transform.position - sourcePosition;
		away.y = 0f;
		if (away.sqrMagnitude < 0.0001f) away = Vector3.forward;
		return sourcePosition + away.normalized * (float)FeedMath.StandOff(FeedSources.SourceRadius, ai.m_character.GetRadius());
	}

	/// <summary>With walls in the way, a straight line at the container is nowhere to go; ground beyond it is.</summary>
	static bool ReachableSpot(MonsterAI ai, Container source, out Vector3 spot)
	{
		var centre = source.transform.position;
		var away = ai.transform.position - centre;
		away.y = 0f;
		// The bearing is measured from +Z toward +X, matching the yaw `SpotAt` applies to
		// `Vector3.forward`. For example, an animal due east of the container gives atan2(1, 0) =
		// 90°, and `SpotAt` at 90° also points east.
		var bearing = away.sqrMagnitude < 0.0001f ? 0f : Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
		var standOff = (float)FeedMath.StandOff(FeedSources.SourceRadius, ai.m_character.GetRadius());
		var side = Sides.GetOrCreateValue(source);
		// The remembered side is tried first. After that, ring bearings are tried in `RingOrder`,
		// offset from the animal's own side, until one has a path.
		if (side.Bearing != 0f && ai.HavePath(spot = SpotAt(centre, side.Bearing, standOff))) return true;
		foreach (var step in FeedMath.RingOrder(FeedMath.RingBearings)) {
			var candidate = bearing + step * 360f / FeedMath.RingBearings;
			if (!ai.HavePath(spot = SpotAt(centre, candidate, standOff))) continue;
			side.Bearing = candidate == 0f ? 360f : candidate;
			return true;
		}
		spot = default;
		return false;
	}

	static Vector3 SpotAt(Vector3 centre, float bearing, float standOff)
	{
		var direction = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
		return centre + direction * standOff;
	}

	static bool Approach(MonsterAI ai, Meal meal, float dt)
	{
		// The meal is abandoned when its source or food is gone, when the `GiveUp` time has
		// passed, or when the container no longer holds that food.
		if (meal.Source == null || meal.Food == null || meal.Food.m_itemData?.m_shared is null
			|| string.IsNullOrEmpty(meal.Food.m_itemData.m_shared.m_name)
			|| FeedMath.GaveUp(meal.Since, Time.time, ShepherdSettings.GiveUp.Value)
			|| !FeedSources.Holds(meal.Source, meal.Food.m_itemData.m_shared.m_name)) {
			Meals.Remove(ai);
			return false;
		}
		var source = meal.Source.transform.position;
		var distance = Utils.DistanceXZ(ai.transform.position, source);
		var requireMove = ShepherdSettings.RequireMove.Value;
		var proximity = ShepherdSettings.MoveProximity.Value;
		var radius = ai.m_character.GetRadius();
		var reach = TroughPieces.IsTrough(meal.Source)
			? HusbandryCompanionSettings.FeederRange.Value : ShepherdSettings.ContainerRange.Value;
		var close = FeedMath.MayEatFrom(distance, FeedSources.SourceRadius, radius, proximity, requireMove,
			reach, source.y - ai.transform.position.y);
		if (!close || (requireMove && !FeedWalls.InReach(ai, meal.Source, false))) {
			// A wall can block the straight line to the feed while open ground gets close - route to it instead, but only find a new way round when one fails, never every frame.
			if (Time.time - meal.Checked >= FeedMath.SpotRecheckSeconds) {
				meal.Checked = Time.time;
				// The current spot is kept while it still has a path. Otherwise a new ring spot is
				// sought, and a straight walk is the last resort before giving up.
				if (ai.HavePath(meal.Spot) || ReachableSpot(ai, meal.Source, out meal.Spot)) meal.Direct = false;
				else if (DirectSpot(ai, meal.Source, out meal.Spot)) meal.Direct = true;
				else { Meals.Remove(ai); return false; }
			}
			var arrived = meal.Direct ? ai.MoveAndAvoid(dt, meal.Spot, proximity, false)
				: ai.MoveTo(dt, meal.Spot, proximity, false);
			// Returning true while walking tells the game the animal is busy eating.
			if (!arrived) return true;
			if (!FeedMath.InReach(Utils.DistanceXZ(ai.transform.position, source), FeedSources.SourceRadius,
				radius, proximity, source.y - ai.transform.position.y)) { Meals.Remove(ai); return false; }
		}
		if (requireMove && !FeedWalls.InReach(ai, meal.Source, false)) {
			Meals.Remove(ai);
			return false;
		}
		ai.StopMoving();
		ai.LookAt(source);
		// The meal is removed before the request, so later frames start a fresh search instead of
		// requesting again.
		if (ai.IsLookingAt(source, EatAngle)) {
			Meals.Remove(ai);
			TakeTransport.Request(ai, meal.Source, meal.Food);
		}
		return true;
	}

	/// <summary>Registers local loaded animals as if they had just spawned.</summary>
	public static void TrackLoaded()
	{
		foreach (var ai in UnityEngine.Object.FindObjectsByType<MonsterAI>(FindObjectsSortMode.None)) {
			// This uses the same filter as the `Awake` patch, so only animals that can eat
			// something are registered.
			if (ai.m_consumeItems != null && ai.m_consumeItems.Count > 0) TakeTransport.RegisterAnimal(ai);
		}
	}

	[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.Awake))]
	static class AnimalAwake
	{
		[HarmonyPostfix]
		static void Postfix(MonsterAI __instance)
		{
			if (__instance.m_consumeItems != null && __instance.m_consumeItems.Count > 0) {
				NativeFeeding.Run("shepherd.meal", TakeTransport.RegisterAnimal, __instance);
			}
		}
	}
}
