using System.Numerics;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

/// <summary>A walkable entrance into a navmesh and its true walk-off exit.</summary>
internal readonly record struct TraversalLink(
    NavigationTarget Entry,
    Vector3 Exit,
    string Locator,
    int Category,
    string NameKey,
    bool Lift = false,
    int Icon = -2)
{
    /// <summary>
    /// -2 is the default Icon value and marks a link with no field icon, so the caption comes from
    /// NameKey instead.
    /// </summary>
    internal string Name => Icon != -2
        ? FieldIcons.Caption(Icon)
        : ModText.Get(NameKey);
}

/// <summary>
/// Breadth-first graph search across traversal links. Each link's entry is
/// walked from the current position via <paramref name="walk"/>; from a
/// link's exit mesh only links not yet used may follow (permanent links
/// re-reachable from their own object mesh otherwise form free self-cycles
/// that flooded the whole frontier with navigable noise).
/// </summary>
internal static class TraversalSearch
{
    internal static bool? Find(Vector3 origin, NavigationTarget goal,
        IReadOnlyList<TraversalLink> links,
        Func<Vector3, NavigationTarget, bool, bool?> walk, out TraversalLink? first)
    {
        first = null;
        bool anyUnknown = false;
        // The flag is an entrance's own and is unaffected by whichever link
        // found it first, so it is carried beside the path rather than
        // resolved per expansion.
        var frontier = new Queue<(Vector3 Pos, TraversalLink? First, bool Elevator)>();
        var consumed = new HashSet<int>();
        // The origin carries no first link, so it is never tested against the goal; a direct walk
        // is left to the caller.
        frontier.Enqueue((origin, null, false));
        while (frontier.TryDequeue(out var cur))
        {
            if (cur.First is { } step)
            {
                var toGoal = walk(cur.Pos, goal, cur.Elevator);
                // Whichever link started the path becomes the answer, and the first success in
                // breadth-first order wins, which means the path uses the fewest links.
                if (toGoal == true)
                {
                    first = step;
                    return true;
                }
                // An unknown walk result is remembered rather than treated as a failure, so the
                // search can end as "unknown" (null) instead of "unreachable" (false).
                if (toGoal is null) anyUnknown = true;
            }
            // Each link is enqueued at most once over the whole search, so the loop ends after no
            // more than links.Count expansions.
            if (consumed.Count == links.Count) continue;
            for (int i = 0; i < links.Count; i++)
            {
                if (consumed.Contains(i)) continue;
                var link = links[i];
                var toEntry = walk(cur.Pos, link.Entry, cur.Elevator);
                if (toEntry is null) anyUnknown = true;
                if (toEntry is not true) continue;
                consumed.Add(i);
                // The exit is walked with this link's own Lift flag, whatever path led to it.
                frontier.Enqueue((link.Exit, cur.First ?? link, link.Lift));
            }
        }
        // false is returned only when every walk that was tried gave a definite answer.
        return anyUnknown ? null : false;
    }
}
