/*
 * Supplies field traversal data that is decided by fixed map ids and locator tables. ReadLinks
 * builds vine jump links on map 20903 only. It pairs each examinable ride_whip gimmick with the
 * named landing gimmick of the same number, and it takes the jump start from the gimmick's
 * examination zone. The remaining members classify locators: crawlspace objects and their exits on
 * maps 20502 to 20504, and rope bridges identified by icon. Name gives the caption for items that
 * IsTraversal accepted.
 */
using System.Numerics;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility.Core;

internal static class FieldScriptTraversal
{
    /// <summary>
    /// Maps the twelve jump sources to their landings by four-digit number; for example, i = 3
    /// gives "ride_whip_0003" → "ride_whiplanding_0003".
    /// </summary>
    private static readonly Dictionary<string, string> ForestJumps =
        Enumerable.Range(1, 12).ToDictionary(
            i => $"ride_whip_{i:0000}", i => $"ride_whiplanding_{i:0000}", StringComparer.Ordinal);

    internal static void ReadLinks(nuint fieldData, List<TraversalLink> into)
    {
        if (CurrentMap.Id != 20903) return;
        List<FieldDestructibles.Destructible> objects = [];
        FieldDestructibles.ReadExaminable(fieldData, objects);
        // Keeps only non-locator examinables whose entity name is a jump source; the early return
        // below avoids reading the named gimmicks when there are none.
        FieldDestructibles.Destructible[] gimmicks = objects.Where(
            obj => !obj.Locator && FieldEntities.Name(obj.Record) is { } name &&
                   ForestJumps.ContainsKey(name)).ToArray();
        if (gimmicks.Length == 0) return;
        Dictionary<string, FieldDestructibles.NamedGimmick?>? named =
            FieldDestructibles.ReadNamedGimmicks(fieldData);
        if (named == null) return;

        foreach (FieldDestructibles.Destructible gimmick in gimmicks)
        {
            // A jump is kept only when the gimmick has an examination zone and the vine icon, when
            // the named lookup of its locator resolves to this same record, and when a non-null
            // landing exists under the paired name.
            if (FieldEntities.Name(gimmick.Record) is not { } locator ||
                gimmick.Examination is not { } zone ||
                FieldIcons.ForObject(gimmick) != FieldIcons.Vine ||
                !named.TryGetValue(locator, out FieldDestructibles.NamedGimmick? from) ||
                from?.Record != gimmick.Record ||
                !named.TryGetValue(ForestJumps[locator], out FieldDestructibles.NamedGimmick? to) ||
                to is not { } destination) continue;
            // The start point is the gimmick's position with its examination zone and zone radius;
            // the end point is the landing gimmick's position.
            into.Add(new(new(
                new Vector3(gimmick.X, gimmick.Y, gimmick.Z), zone.Radius, gimmick.Character,
                zone), destination.Position, locator, 11, "", false, FieldIcons.Vine));
        }
    }

    /// <summary>
    /// Outside maps 20502–20504 this is false without reading the flag; inside that range it is
    /// whatever the flag check returns, so callers test for true.
    /// </summary>
    internal static bool? InCrawlspace =>
        CurrentMap.Id is >= 20502 and <= 20504 ? GameFlagReader.Check("FLAG_IS_DUCT") : false;

    /// <summary>
    /// Per-map tables of event locators; a map or locator that is not listed yields false.
    /// </summary>
    internal static bool IsCrawlspaceExit(int map, string locator) => map switch
    {
        20502 => locator is "evt_9002" or "evt_9012" or "evt_9003" or "evt_9008" or
            "evt_9009" or "evt_9010" or "evt_9011",
        20503 => locator is "evt_9000" or "evt_9001" or "evt_9003" or "evt_9004",
        20504 => locator is "evt_9000" or "evt_9001",
        _ => false
    };

    /// <summary>
    /// Requires a locator item, then accepts either a crawlspace locator on the current map or an
    /// item that shows the rope bridge icon.
    /// </summary>
    internal static bool IsTraversal(FieldDestructibles.Destructible item, string locator) =>
        item.Locator && (IsCrawlspace(CurrentMap.Id, locator) ||
            FieldIcons.ForObject(item) == FieldIcons.RopeBridge);

    internal static bool IsCrawlspace(int map, string locator) => map switch
    {
        20502 => locator is "gim_0050" or "gim_0060" or "gim_0051" or "gim_0061" or
            "gim_0057" or "gim_0058" or "gim_0059",
        20504 => locator is "gim_0050" or "gim_0051",
        _ => false
    };

    /// <summary>
    /// Any locator that is not a crawlspace gets the rope bridge caption, so this is only
    /// meaningful for items IsTraversal accepted.
    /// </summary>
    internal static string Name(string locator) =>
        IsCrawlspace(CurrentMap.Id, locator) ? ModText.Get("NavCrawlspace") :
        FieldIcons.Caption(FieldIcons.RopeBridge);
}
