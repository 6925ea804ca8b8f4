using System;
using System.Linq;

namespace EVROTEC.Accessibility.Core
{
    // Native context for a cutscene locator, keyed by map and event name.
    internal static class FieldEvents
    {
        // A cutscene-class event is active when one of its extracted guards has
        // its quest at the step, its required flag set and its prohibited flag clear.
        internal static bool IsActive(string name)
            => name != null && name.StartsWith("evt_", StringComparison.Ordinal) &&
                Generated.EventClassificationTable.Entries.TryGetValue((CurrentMap.Id, name), out var cls) &&
                cls == Generated.EventClass.Cutscene &&
                Generated.EventGuardTable.Entries.TryGetValue((CurrentMap.Id, name), out var guards) &&
                guards.Any(g => QuestFlagReader.QuestAtStep(g.QuestId, g.CurrentFlag, g.NextFlag) &&
                    (g.Required == null || GameFlagReader.Check(g.Required) == true) &&
                    (g.Prohibited == null || GameFlagReader.Check(g.Prohibited) == false));
    }
}
