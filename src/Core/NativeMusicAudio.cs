/*
 * Binds native background-music functions from the music menu's call table and uses them to end a
 * song preview. The constructor turns five SongCalls entries into delegates and resolves the
 * global slot holding the audio manager, throwing if the slot is not found. CanReplace reads
 * through that slot to report whether the music has no exclusive owner. ClosePreview stops the
 * previewed song and restores the track the menu recorded before the preview.
 */
using System;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeMusicAudio
{
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)] internal delegate void Play(int sound, int fade, byte resumePosition, UInt64 source, UInt64 owner);
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)] internal delegate void Stop(int fade, UInt64 owner);
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)] internal delegate void Reason(UInt32 reason, int fade, UInt64 owner);
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)] internal delegate byte Context();

    internal readonly Play PlayBgm;
    internal readonly Stop StopBgm;
    internal readonly Reason PauseBgm;
    internal readonly Reason ResumeBgm;
    internal readonly Context AlternateContext;
    /// <summary>
    /// Address of the global that holds the audio manager pointer; CanReplace dereferences it on
    /// every call rather than keeping the manager itself.
    /// </summary>
    private readonly nuint _slot;
    private readonly NativeMenuMemory _memory = new NativeMenuMemory("NativeMusicAudio", false);

    internal NativeMusicAudio(NativeMusicAnchors.Menu music)
    {
        PlayBgm = NativeOptionsAnchors.Function<Play>(music.SongCalls[21]);
        StopBgm = NativeOptionsAnchors.Function<Stop>(music.SongCalls[20]);
        PauseBgm = NativeOptionsAnchors.Function<Reason>(music.SongCalls[19]);
        ResumeBgm = NativeOptionsAnchors.Function<Reason>(music.SongCalls[28]);
        AlternateContext = NativeOptionsAnchors.Function<Context>(music.SongCalls[18]);
        _slot = Resolver.GlobalLoadedBy("music.audioManager", music.SongCalls[21]);
        if (_slot == 0) throw new InvalidOperationException("Music audio manager anchor missing");
    }

    internal bool CanReplace()
    {
        using var snapshot=_memory.BeginReadScope();
        // True only when both reads succeed and the owner at 0x198 is zero; a nonzero owner is
        // reported through Fail, and Fail's result becomes the answer.
        return _memory.Pointer((nint)_slot,0,out nint manager,"audio.manager")&&
               _memory.Read<UInt64>(manager,0x198,out UInt64 owner,"audio.exclusiveOwner")&&
               (owner==0||_memory.Fail("audio.ownedByAnotherSequence"));
    }

    internal unsafe void ClosePreview(nint menu)
    {
        using var snapshot=_memory.BeginReadScope();
        // A negative sound at 0xBC means no preview is playing, so nothing is stopped and the
        // fields are left as they are.
        if (!_memory.Read<int>(menu,0xBC,out int sound,"preview.sound")||sound<0) return;
        if (!_memory.Read<int>(menu,0xC4,out int previous,"preview.previous")||
            !_memory.Read<int>(menu,0xCC,out int alternate,"preview.alternate")||
            !_memory.Read<byte>(menu,0xD2,out byte changed,"preview.changed")) return;
        // Every call in this method passes 500 as the fade argument and 0 as the owner.
        StopBgm(500,0);
        // With the alternate context off, the previous track comes back, where -1 means resume
        // instead of play. Otherwise the alternate track is used only if the changed flag is set,
        // where -1 means pause.
        if (AlternateContext()==0)
        {
            if (previous==-1) ResumeBgm(6,500,0);
            else PlayBgm(previous,500,0,0,0);
        }
        else if (changed!=0)
        {
            if (alternate==-1) PauseBgm(6,500,0);
            else PlayBgm(alternate,500,0,0,0);
        }
        *(int*)(menu+0xBC)=-1;
        *(sbyte*)(menu+0xD2)=0;
    }
}
