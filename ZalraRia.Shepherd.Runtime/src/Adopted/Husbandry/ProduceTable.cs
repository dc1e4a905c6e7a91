using System.Collections.Generic;
using ZalraRia.Shepherd.Yield;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Items picked by weight. Entries and weights move together; a missing item, a weight
/// of zero or less and a repeated item are never added.
/// </summary>
public sealed class ProduceTable
{
    readonly List<GameObject> items = new List<GameObject>();
    /// <summary>
    /// Weights share indexes with items; Add appends to both lists together.
    /// </summary>
    readonly List<double> weights = new List<double>();

    public bool IsEmpty => items.Count == 0;

    public IEnumerable<string> Names
    {
        // Names are read lazily, so later additions show up.
        get { foreach (var item in items) yield return item.name; }
    }

    public void Add(GameObject item, float weight)
    {
        // A repeated item is ignored, and its first weight is kept.
        if (item == null || weight <= 0f || items.Contains(item)) return;
        items.Add(item);
        weights.Add(weight);
    }

    /// <summary>Rolls with Unity's generator.</summary>
    public GameObject Pick()
    {
        // A negative index from PickWeighted gives null, not an item.
        int i = YieldMath.PickWeighted(weights.ToArray(), Random.value);
        return i < 0 ? null : items[i];
    }
}
