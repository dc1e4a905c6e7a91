/*
 * Shows copies of up to three food models lying on top of a trough's contents area. A Harmony
 * postfix on `Container.Awake` and the static `TrackLoaded` attach one component to each usable
 * trough when UI is allowed. Each component checks the inventory at most once per second. It
 * rebuilds its child model object only when the list of shown prefabs changes, and hides it
 * whenever the feature or trough stops applying. The static `instances` set lets `Clear` tear
 * every component down at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

namespace ZalraRia.Shepherd.Runtime.Feeding;

/// <summary>Displays up to three inventory food-item models flat in a trough or foraging bed.</summary>
internal sealed class TroughFoodVisuals : MonoBehaviour
{
	/// <summary>
	/// Components join this set in `Awake` and leave it in `OnDestroy`.
	/// </summary>
	static readonly HashSet<TroughFoodVisuals> instances = new();

	[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
	sealed class Loaded
	{
		[HarmonyPostfix]
		static void Postfix(Container __instance) =>
			NativeFeeding.Run("trough food visuals", Track, __instance);
	}

	static void Track(Container container)
	{
		if (!Plugin.AllowsUi || !FeedSources.IsUsable(container) || !TroughPieces.IsTrough(container)) return;
		if (container.GetComponent<TroughFoodVisuals>() == null) container.gameObject.AddComponent<TroughFoodVisuals>();
	}

	/// <summary>Adds food visuals to troughs whose Awake ran before this class was patched.</summary>
	internal static void TrackLoaded()
	{
		if (!Plugin.AllowsUi) return;
		foreach (var container in FeedSources.All) Track(container);
	}

	/// <summary>Removes bounded visuals before Jotunn can unload its bundle dependency at shutdown.</summary>
	internal static void Clear()
	{
		foreach (var instance in new List<TroughFoodVisuals>(instances)) if (instance != null) {
			instance.Hide();
			UnityEngine.Object.Destroy(instance);
		}
		instances.Clear();
	}

	Container source;
	GameObject models;
	/// <summary>
	/// The trough's top area in local space, measured once on first display and reused afterwards.
	/// </summary>
	Bounds surface;
	bool measured;
	/// <summary>
	/// A comma-joined list of prefab instance IDs for the models currently built.
	/// </summary>
	string shown = "";
	/// <summary>
	/// Ensures each component logs its failure only once.
	/// </summary>
	bool warned;
	float next;

	void Awake()
	{
		source = GetComponent<Container>();
		instances.Add(this);
	}

	void Update()
	{
		if (!Plugin.AllowsUi || !NativeFeeding.FeedingActive || !ShepherdSettings.ShowFood.Value
			|| source == null
			|| !FeedSources.IsUsable(source) || !TroughPieces.IsTrough(source)) {
			Hide();
			return;
		}
		// `unscaledTime` ignores the time scale, so the once-a-second refresh keeps its pace even
		// when game time is slowed or stopped.
		if (Time.unscaledTime < next) return;
		next = Time.unscaledTime + 1f;
		// Any failure while building hides the models instead of leaving a partial set.
		try { Refresh(); }
		catch (Exception error) {
			Hide();
			if (!warned) NativeFeeding.Warn($"trough food visual: {error.GetType().Name}: {error.Message}");
			warned = true;
		}
	}

	void Refresh()
	{
		var foods = new List<GameObject>();
		foreach (var item in source.GetInventory().GetAllItems()) {
			// Only stacks with edible items and a drop prefab are counted. Two stacks of the same
			// item yield the same prefab twice.
			if (item.m_stack <= 0 || item.m_dropPrefab == null || !FeedSources.Edible().Contains(item.m_shared.m_name)) continue;
			foods.Add(item.m_dropPrefab);
			if (foods.Count == 3) break;
		}
		var key = string.Join(",", foods.ConvertAll(item => item.GetInstanceID().ToString()));
		// The same prefabs in the same order produce the same key, so nothing is rebuilt.
		if (models != null && shown == key) return;
		Hide();
		if (foods.Count == 0) return;
		if (!measured) { surface = Surface(); measured = true; }
		models = new GameObject("Shepherd trough food visuals");
		models.transform.SetParent(transform, false);
		for (var i = 0; i < foods.Count; i++) {
			var item = new GameObject("Food " + i);
			item.transform.SetParent(models.transform, false);
			// A prefab's `attach` child is copied when it has one, otherwise the whole prefab.
			var itemBounds = CopyMeshes(foods[i].transform.Find("attach") ?? foods[i].transform, item.transform);
			if (itemBounds is null) {
				UnityEngine.Object.Destroy(item);
				continue;
			}
			var largest = Mathf.Max(itemBounds.Value.size.x, itemBounds.Value.size.y, itemBounds.Value.size.z);
			// An item whose largest side is 0.5 gets scale 0.5, so that side becomes 0.25. Items
			// already smaller than 0.25 keep scale 1.
			var scale = Mathf.Min(1f, 0.25f / largest);
			item.transform.localScale = Vector3.one * scale;
			// Items are spread along local x. With three items on a surface 1.0 wide, the spacing
			// is min(0.35, 0.25) = 0.25, giving offsets -0.25, 0 and 0.25.
			var lateral = foods.Count == 1 ? 0f : (i - (foods.Count - 1) / 2f)
				* Mathf.Min(0.35f, surface.size.x / 4f);
			var baseCenter = new Vector3(itemBounds.Value.center.x,
				itemBounds.Value.min.y, itemBounds.Value.center.z);
			// Subtracting the scaled base centre sets each model's bottom centre 0.025 above the
			// surface top.
			item.transform.localPosition = new Vector3(surface.center.x + lateral,
				surface.max.y + 0.025f, surface.center.z) - baseCenter * scale;
		}
		shown = key;
	}

	Bounds Surface()
	{
		// Two marker children under the named model define the surface box when both exist.
		// Otherwise the box covers every visible mesh, excluding our own models.
		var fixedModel = GetComponentInParent<Piece>()?.transform.Find("cyribex_original_model");
		var minimum = fixedModel == null ? null : fixedModel.Find("food_surface_min");
		var maximum = fixedModel == null ? null : fixedModel.Find("food_surface_max");
		if (minimum != null && maximum != null) {
			var declared = new Bounds(transform.InverseTransformPoint(minimum.position), Vector3.zero);
			declared.Encapsulate(transform.InverseTransformPoint(maximum.position));
			return declared;
		}
		Bounds? combined = null;
		foreach (var filter in GetComponentsInChildren<MeshFilter>(true)) {
			var renderer = filter.GetComponent<MeshRenderer>();
			if (renderer == null || !renderer.enabled || !filter.gameObject.activeInHierarchy) continue;
			if (models != null && filter.transform.IsChildOf(models.transform)) continue;
			if (!Usable(filter)) continue;
			Include(ref combined, filter.sharedMesh.bounds, filter.transform, transform);
		}
		// The caller's catch in `Update` handles this by hiding and warning.
		if (combined is null) throw new InvalidOperationException("native trough surface unavailable");
		return combined.Value;
	}

	static Bounds? CopyMeshes(Transform native, Transform target)
	{
		Bounds? combined = null;
		var hidden = new HashSet<Renderer>();
		// Renderers used only by LOD levels above 0 are skipped, so each item is copied once at
		// full detail.
		foreach (var group in native.GetComponentsInChildren<LODGroup>(true)) {
			var lods = group.GetLODs();
			for (var lod = 1; lod < lods.Length; lod++) foreach (var renderer in lods[lod].renderers)
				if (renderer != null) hidden.Add(renderer);
			if (lods.Length != 0) foreach (var renderer in lods[0].renderers) hidden.Remove(renderer);
		}
		foreach (var filter in native.GetComponentsInChildren<MeshFilter>(true)) {
			var source = filter.GetComponent<MeshRenderer>();
			if (source == null || !source.enabled || hidden.Contains(source) || !Usable(filter)) continue;
			var path = new List<Transform>();
			var active = true;
			// The chain of transforms up to the prefab root is recorded. Copying it below `target`
			// reproduces each mesh's placement relative to the root.
			for (var current = filter.transform; current != native; current = current.parent) {
				path.Add(current);
				active &= current.gameObject.activeSelf;
			}
			// A mesh under any inactive object is not copied.
			if (!active) continue;
			var parent = target;
			for (var i = path.Count - 1; i >= 0; i--) {
				var child = new GameObject(path[i].name);
				child.transform.SetParent(parent, false);
				child.transform.localPosition = path[i].localPosition;
				child.transform.localRotation = path[i].localRotation;
				child.transform.localScale = path[i].localScale;
				parent = child.transform;
			}
			// The mesh and materials are shared, not duplicated.
			parent.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
			parent.gameObject.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
			Include(ref combined, filter.sharedMesh.bounds, parent, target);
		}
		// This is null when no mesh was copied, and `Refresh` then drops that item.
		return combined;
	}

	static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

	static bool Usable(MeshFilter filter)
	{
		if (filter.sharedMesh == null) return false;
		var size = filter.sharedMesh.bounds.size;
		// Meshes whose size has length 0.001 or less, or any non-finite size, are rejected.
		return Finite(size.x) && Finite(size.y) && Finite(size.z) && size.sqrMagnitude > 1e-6f;
	}

	static void Include(ref Bounds? combined, Bounds bounds, Transform source, Transform target)
	{
		// All eight corners are transformed, so rotation and scale between `source` and `target`
		// are reflected in the combined box.
		foreach (var x in new[] { bounds.min.x, bounds.max.x })
		foreach (var y in new[] { bounds.min.y, bounds.max.y })
		foreach (var z in new[] { bounds.min.z, bounds.max.z }) {
			var point = target.InverseTransformPoint(source.TransformPoint(new Vector3(x, y, z)));
			if (!Finite(point.x) || !Finite(point.y) || !Finite(point.z))
				throw new InvalidOperationException("invalid native visual bounds");
			var value = combined ?? new Bounds(point, Vector3.zero);
			value.Encapsulate(point);
			combined = value;
		}
	}

	void Hide()
	{
		if (models != null) {
			// Destroy is deferred to the next frame, so the models are deactivated at once.
			models.SetActive(false);
			UnityEngine.Object.Destroy(models);
		}
		models = null;
		shown = "";
	}

	/// <summary>
	/// A disabled trough drops its models at once.
	/// </summary>
	void OnDisable() => Hide();

	void OnDestroy()
	{
		Hide();
		instances.Remove(this);
	}
}
