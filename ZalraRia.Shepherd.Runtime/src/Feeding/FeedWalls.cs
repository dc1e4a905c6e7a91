using System.Collections.Generic;
using ZalraRia.Shepherd.Feeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding;

/// Walls between animal and food cost their thickness out of feed reach.
public static class FeedWalls
{
    /// Everything a straight line from the animal to a source passes through that could be solid.
    /// Terrain in the way blocks feeding outright.
    private static readonly int SolidMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    public static bool InReach(MonsterAI animal, Container source, bool requireWall = false)
        => From(animal, source, animal.transform.position, requireWall);

    /// Every caller asks about reaching a source, so "from where" is the one thing that
    /// changes between them.
    ///
    /// <paramref name="requireWall"/> makes a source standing in the open, with nothing between it
    /// and the animal, not count.
    public static bool From(MonsterAI animal, Container source, Vector3 footing, bool requireWall = false)
    {
        var eye = footing + Vector3.up * 0.5f;
        var point = source.transform.position + Vector3.up * 0.5f;
        var length = Vector3.Distance(eye, point);
        // When the source is at the animal's own position, there is nothing between them. That
        // counts as no wall.
        if (length < 0.001f) return !requireWall;
        var direction = (point - eye) / length;

        // Walls the line goes through, as distances along it.
        var cuts = new List<FeedSolidSpan>();
        var own = source.m_nview != null ? source.m_nview.transform : source.transform;

        // Each collider is measured from both ends of the line; one that is entered but never left
        // (or the other way round), terrain, or a floor or roof face blocks the line.
        foreach (var hit in Physics.OverlapCapsule(eye, point, 0.001f, SolidMask,
                     QueryTriggerInteraction.Ignore))
        {
            // The source's own colliders and the animal's own, along with any character, are never
            // treated as walls.
            if (hit.transform.IsChildOf(own) || hit.transform.IsChildOf(animal.transform) ||
                hit.GetComponentInParent<Character>() != null) continue;

            // Each ray starts outside the collider along the line. The offset, bounds diagonal
            // plus length plus 1, guarantees the start lies clear of the collider. For example,
            // with a 2 m box and a 3 m line, the offset is about 6 m.
            var wrap = hit.bounds.size.magnitude + length + 1f;
            var span = length + 2f * wrap;
            var entering = hit.Raycast(new Ray(eye - direction * wrap, direction), out var ahead, span);
            var leaving = hit.Raycast(new Ray(point + direction * wrap, -direction), out var behind, span);
            if (!entering && !leaving) continue;
            // Seen from one side only, the collider encloses an end of the line, so the source is
            // treated as sealed off.
            if (!entering || !leaving) return false;

            var enter = Mathf.Max(0f, ahead.distance - wrap);
            // Hit distances are taken back into line coordinates and clamped to the range from 0
            // to length. For example, with wrap 6 and length 3, a behind hit at 7 exits at 2.
            var exit = Mathf.Min(length, length + wrap - behind.distance);
            if (exit <= enter) continue;
            // Terrain, and faces more horizontal than 60° from vertical, such as floors and roofs,
            // block feeding. Only upright walls cost thickness.
            if (hit.gameObject.layer == LayerMask.NameToLayer("terrain") ||
                Mathf.Abs(ahead.normal.y) > 0.5f || Mathf.Abs(behind.normal.y) > 0.5f) return false;
            cuts.Add(new FeedSolidSpan(enter, exit));
        }

        // The total thickness of all spans is measured against the configured reach.
        return (!requireWall || cuts.Count > 0) &&
               FeedMath.WallWithinReach(FeedMath.SolidThickness(cuts), ShepherdSettings.ReachThroughWalls.Value);
    }
}
