// Stand-in for the Reloaded-II mod loader and its shared hooks library. It plays the host's part and
// no more: it hands the mod its folder (this program's output folder) and a hooks controller that
// records hooks and never patches code.
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.Enums;
using Reloaded.Mod.Interfaces;

namespace EVROTEC.Host;

/// <summary>The loader API the mod sees: one mod folder and the hooks controller.</summary>
internal sealed class StandInLoader : IModLoader
{
    private readonly string _modDirectory;
    private readonly StandInHooks _hooks = new();

    public StandInLoader(string modDirectory) => _modDirectory = modDirectory;

    public string GetDirectoryForModId(string modId) => _modDirectory;

    public WeakReference<T> GetController<T>() where T : class =>
        _hooks is T controller ? new WeakReference<T>(controller) : null!;
}

/// <summary>The mod's configuration as the loader would read it from ModConfig.json.</summary>
internal sealed class StandInConfig : IModConfigV1
{
    public string ModId => "EVROTEC.Accessibility";
    public string ModVersion => "1.0.0";
}

/// <summary>Records each hook the mod creates; a hook's original function calls the address as it is.</summary>
internal sealed class StandInHooks : IReloadedHooks
{
    public IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress)
    {
        Console.WriteLine($"[host] hook requested at 0x{functionAddress:X}");
        return new Hook<TFunction>(functionAddress);
    }

    public IAsmHook CreateAsmHook(string[] asmCode, long functionAddress, AsmHookBehaviour behaviour, int hookLength = -1)
    {
        Console.WriteLine($"[host] assembly hook requested at 0x{functionAddress:X}");
        return new AsmHook();
    }

    private sealed class Hook<TFunction>(long address) : IHook<TFunction>
    {
        private TFunction? _original;

        public bool IsHookEnabled { get; private set; }
        public bool IsHookActivated { get; private set; }

        // No code is patched, so the original is the function at the address itself.
        public TFunction OriginalFunction =>
            _original ??= (TFunction)(object)Marshal.GetDelegateForFunctionPointer((nint)address, typeof(TFunction));

        public IHook<TFunction> Activate()
        {
            IsHookActivated = IsHookEnabled = true;
            return this;
        }

        public void Enable() => IsHookEnabled = true;
        public void Disable() => IsHookEnabled = false;
    }

    private sealed class AsmHook : IAsmHook
    {
        public IAsmHook Activate() => this;
        public void Enable() { }
        public void Disable() { }
    }
}
