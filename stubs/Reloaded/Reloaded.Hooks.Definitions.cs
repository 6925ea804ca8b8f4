// Stand-in for the Reloaded.Hooks.Definitions library, which no package registry here serves. It holds
// only the interfaces, enums and members this mod calls; on Windows the loader's shared hooks library
// supplies the real one.
namespace Reloaded.Hooks.Definitions
{
    /// <summary>Creates function hooks and assembly hooks.</summary>
    public interface IReloadedHooks
    {
        IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress);
        IAsmHook CreateAsmHook(string[] asmCode, long functionAddress, Enums.AsmHookBehaviour behaviour, int hookLength = -1);
    }

    /// <summary>A function hook, untyped.</summary>
    public interface IHook
    {
        bool IsHookEnabled { get; }
        bool IsHookActivated { get; }
        void Enable();
        void Disable();
    }

    /// <summary>A function hook that can call the function it replaced.</summary>
    public interface IHook<TFunction> : IHook
    {
        TFunction OriginalFunction { get; }
        IHook<TFunction> Activate();
    }

    /// <summary>A hook that runs assembly code at an address.</summary>
    public interface IAsmHook
    {
        IAsmHook Activate();
        void Enable();
        void Disable();
    }
}

namespace Reloaded.Hooks.Definitions.Enums
{
    /// <summary>What an assembly hook does with the code it replaces.</summary>
    public enum AsmHookBehaviour
    {
        ExecuteFirst,
        ExecuteAfter,
        DoNotExecuteOriginal
    }
}

// Imported by several files for the calling-convention attributes; nothing from them is called.
namespace Reloaded.Hooks.Definitions.X64 { }

namespace Reloaded.Hooks.Definitions.X86 { }
