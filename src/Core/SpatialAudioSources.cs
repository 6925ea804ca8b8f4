namespace EVROTEC.Accessibility.Core;

/// <summary>
/// The bookkeeping behind the 3D spatial-audio backend: a small fixed table of looping voices, each assigned
/// to an audible candidate.
/// </summary>
internal sealed class SpatialAudioSources
{
    /// <summary>
    /// Twenty slots, never resized. Clear resets each one to default(Owner), so Entity, Sound and
    /// VoiceId all read zero.
    /// </summary>
    private readonly Owner[] _owners = new Owner[20];
    /// <summary>
    /// Clear leaves this counter untouched, since it lives outside the table.
    /// </summary>
    private ulong _nextVoiceId;

    /// <summary>
    /// Drops all bookkeeping without touching any sound.
    /// </summary>
    internal void Clear() => Array.Clear(_owners);

    /// <summary>
    /// Gives each candidate a slot and voice id in <paramref name="assigned"/>, index for index. A
    /// candidate whose entity and sound already own a slot keeps that slot and its voice id; the
    /// others take the slots left over, each with a new id. A slot no candidate kept is freed.
    /// At most twenty candidates, one per slot.
    /// </summary>
    internal void Assign(ReadOnlySpan<Candidate> candidates, Span<(int Slot, ulong VoiceId)> assigned)
    {
        Span<bool> taken = stackalloc bool[_owners.Length];
        for (int i = 0; i < candidates.Length; i++)
        {
            assigned[i] = (-1, 0);
            for (int slot = 0; slot < _owners.Length; slot++)
            {
                Owner owner = _owners[slot];
                // VoiceId 0 marks a free slot; each owner is matched once, so two candidates of one
                // entity and sound (for example two landmarks without a character) keep two voices.
                if (taken[slot] || owner.VoiceId == 0 || owner.Entity != candidates[i].Entity
                    || owner.Sound != candidates[i].Sound) continue;
                taken[slot] = true;
                assigned[i] = (slot, owner.VoiceId);
                break;
            }
        }

        // Freed first, so a new candidate may take a slot whose owner left this frame.
        for (int slot = 0; slot < _owners.Length; slot++)
            if (!taken[slot]) _owners[slot] = default;

        int free = 0;
        for (int i = 0; i < candidates.Length; i++)
        {
            if (assigned[i].Slot >= 0) continue;
            while (taken[free]) free++;
            taken[free] = true;
            _owners[free] = new Owner(candidates[i].Entity, candidates[i].Sound, ++_nextVoiceId);
            assigned[i] = (free, _owners[free].VoiceId);
        }
    }

    /// <param name="VoiceId">
    /// A key for tracking a voice apart from its index in the table.
    /// </param>
    private readonly record struct Owner(nuint Entity, int Sound, ulong VoiceId);

    /// <param name="X">of <see cref="Entity"/></param>
    /// <param name="Y">of <see cref="Entity"/></param>
    /// <param name="Z">of <see cref="Entity"/></param>
    /// <param name="Distance">of <see cref="Entity"/> from the listener</param>
    internal readonly record struct Candidate(nuint Entity, float X, float Y, float Z, float Distance, int Sound);
}
