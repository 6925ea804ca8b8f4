// Stand-in for the Reloaded-II loader's Reloaded.Mod.Interfaces library, which no package registry here
// serves. It holds only the interfaces and members this mod implements or calls; on Windows the loader
// supplies the real library.
namespace Reloaded.Mod.Interfaces
{
    /// <summary>The mod's entry interface, called by the loader.</summary>
    public interface IMod
    {
        void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig);
        void Suspend();
        void Resume();
        void Unload();
        bool CanUnload();
        bool CanSuspend();
        Action Disposing { get; }
    }

    /// <summary>The loader API as handed to <see cref="IMod.StartEx"/>.</summary>
    public interface IModLoaderV1
    {
    }

    /// <summary>The loader API, with access to the shared controllers (hooks library).</summary>
    public interface IModLoader : IModLoaderV1, Internal.IModLoaderV2
    {
        WeakReference<T> GetController<T>() where T : class;
    }

    /// <summary>The mod's configuration as the loader read it.</summary>
    public interface IModConfigV1
    {
        string ModId { get; }
        string ModVersion { get; }
    }
}

namespace Reloaded.Mod.Interfaces.Internal
{
    /// <summary>Second version of the loader API: mod folders by id.</summary>
    public interface IModLoaderV2 : IModLoaderV1
    {
        string GetDirectoryForModId(string modId);
    }
}
