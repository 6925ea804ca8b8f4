/*
 * Runs per-frame work on the game's render thread by detouring the swap chain's Present call.
 * InstallHook looks up Present through D3D11Interop, then creates, activates and enables a
 * Reloaded hook on it. Initialize returns null when that lookup fails. On each detoured call, the
 * controller is updated, queued speech is flushed, and then every registered handler runs from a
 * snapshot taken under a lock. A timing mark follows each stage. The original Present runs after
 * all of this, so a throwing handler does not stop the frame from being shown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;
using EVROTEC.Accessibility.Handlers;
using EVROTEC.Accessibility.Native;

namespace EVROTEC.Accessibility.Core
{
    internal sealed class DX11Hook : IDisposable
    {
        /// <summary>
        /// Mirrors IDXGISwapChain::Present: the swap chain, the sync interval and the present
        /// flags. The HRESULT from the original is passed back unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PresentDelegate(nint swapChain, int syncInterval, int flags);

        /// <summary>
        /// Guarded by _handlersLock. It is only copied while locked and never iterated under the
        /// lock. A List allows duplicates, so a handler registered twice runs twice per frame.
        /// </summary>
        private readonly List<IFrameHandler> _handlers = new();
        private readonly object _handlersLock = new();
        private readonly FieldUpdateTiming _timing = new("Present handlers");
        /// <summary>
        /// Stays null when InstallHook fails; Dispose tolerates that.
        /// </summary>
        private IHook<PresentDelegate> _presentHook;

        public static DX11Hook Initialize(IReloadedHooks hooks)
        {
            DX11Hook instance = new();
            // A failed address lookup yields null rather than a half-built hook, so callers must
            // check the result.
            return instance.InstallHook(hooks) ? instance : null;
        }

        private bool InstallHook(IReloadedHooks hooks)
        {
            Logger.Log("DX11", "Discovering Present address via dummy device...");
            nint presentAddress = D3D11Interop.GetPresentAddress();
            if (presentAddress == nint.Zero)
            {
                Logger.Log("DX11", "FAILED: Could not get IDXGISwapChain::Present address");
                return false;
            }
            Logger.Log("DX11", $"Present address: 0x{presentAddress:X16}");

            // The hook has to be activated before Enable switches the detour on.
            _presentHook = hooks.CreateHook<PresentDelegate>(PresentDetour, (long)presentAddress);
            _presentHook.Activate();
            _presentHook.Enable();
            Logger.Log("DX11", "Present hook installed and active");
            return true;
        }

        private int PresentDetour(nint swapChain, int syncInterval, int flags)
        {
            _timing.Begin();
            try
            {
                SDLController.Update();
                _timing.Mark("controller");
                SpeechManager.Instance?.Flush();
                _timing.Mark("speech");

                IFrameHandler[] handlers;
                // Copying under the lock lets RegisterHandler and UnregisterHandler run on other
                // threads mid-frame without changing the list being walked.
                lock (_handlersLock) { handlers = _handlers.ToArray(); }

                foreach (IFrameHandler handler in handlers)
                {
                    try
                    {
                        handler.OnFrame();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("DX11", "Handler error: " + ex.Message);
                    }
                    finally
                    {
                        // This sits in finally so a handler's timing mark is recorded even when it
                        // throws.
                        _timing.Mark(handler.GetType().Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("DX11", "Frame error: " + ex.Message);
            }
            finally
            {
                _timing.End();
            }

            return _presentHook.OriginalFunction(swapChain, syncInterval, flags);
        }

        public void RegisterHandler(IFrameHandler handler)
        {
            lock (_handlersLock) { _handlers.Add(handler); }
            Logger.Debug("DX11", "Handler registered: " + handler.GetType().Name);
        }

        public void UnregisterHandler(IFrameHandler handler)
        {
            // List.Remove drops only the first matching entry; an unknown handler is ignored.
            lock (_handlersLock) { _handlers.Remove(handler); }
            Logger.Debug("DX11", "Handler unregistered: " + handler.GetType().Name);
        }

        public void Dispose()
        {
            // The hook is only disabled here, and registered handlers are not cleared.
            _presentHook?.Disable();
            Logger.Log("DX11", "Present hook disabled");
        }

    }
}
