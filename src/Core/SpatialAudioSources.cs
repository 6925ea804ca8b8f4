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
