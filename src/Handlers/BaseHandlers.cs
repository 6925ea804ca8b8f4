using System;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.Enums;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers
{
    /// <summary>A handler that the DX11 Present hook calls once a frame.</summary>
    internal interface IFrameHandler
    {
        void OnFrame();
    }

    /// <summary>
    /// A UI menu handler driven by hooking the menu class vftable slots.
    /// Slot 2 (Initialize) records the live instance; slot 0 (the destructor)
    /// clears it. Each frame the instance is re-validated against the
    /// expected vftable before the subclass decides whether it is shown.
    ///
    /// A detour runs inside the game's call stack: it records state only and
    /// defers reaction to OnFrame.
    /// </summary>
    internal abstract class MenuHandler : IFrameHandler
    {
        /// <summary>
        /// Virtual slot indices into the menu class vftable; the destructor is slot 0 and
        /// Initialize is slot 2.
        /// </summary>
        private const int SlotDtor = 0;
        private const int SlotInitialize = 2;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void InitDelegate(nint thisPtr);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate nint DtorDelegate(nint thisPtr, uint flags);

        private IHook<InitDelegate>? _initHook;
        private IHook<DtorDelegate>? _dtorHook;
        private nuint _expectedVftable;

        /// <summary>
        /// Written by the detours on the game thread and read by OnFrame, so these two fields are
        /// volatile; the rest are touched only from the frame loop.
        /// </summary>
        private volatile nint _thisPtr;
        private volatile bool _justConstructed;

        private bool _active;
        private bool _installed;

        // ---------------------------------------------------------------
        // Menu contract
        // ---------------------------------------------------------------
        protected abstract string Name { get; }
        protected abstract string ClassName { get; }

        /// <summary>True while the menu is actually shown.</summary>
        protected abstract bool IsActive(nint thisPtr);

        // ---------------------------------------------------------------
        // Background coverage
        // ---------------------------------------------------------------
        // Counts the open menus that cover the background; while any is open,
        // screens underneath can check IsBackgroundCovered and stay silent.
        private static int _coveringOpen;

        /// <summary>
        /// Static and shared by every MenuHandler, so any covering menu that is open silences the
        /// screens underneath, whichever handler owns them.
        /// </summary>
        internal static bool IsBackgroundCovered => _coveringOpen > 0;

        /// <summary>
        /// Override to false for menus that overlay the screen without hiding it; such menus never
        /// change the shared count.
        /// </summary>
        protected virtual bool CoversBackground => true;

        // ---------------------------------------------------------------
        // Optional hooks
        // ---------------------------------------------------------------
        protected virtual bool GlobalNamespace => false;

        protected virtual void OnOpen(nint thisPtr) { }
        protected virtual void OnTick(nint thisPtr) { }
        protected virtual void OnClose() { }

        protected virtual void OnResolved(IReloadedHooks? hooks, GameClass gameClass) { }
        protected virtual string InstallDetail => string.Empty;
        public bool IsOpen => _active;

        // ---------------------------------------------------------------
        // Install
        // ---------------------------------------------------------------
        public bool Install(IReloadedHooks hooks)
        {
            // GlobalNamespace picks which resolver namespace ClassName is looked up in.
            var cls = Resolver.Class(GlobalNamespace
                ? Resolver.Global(ClassName)
                : Resolver.Ui(ClassName));
            if (cls == null)
            {
                Logger.Log(Name, $"FAILED: class {ClassName} not resolved");
                return false;
            }

            // Kept so that IsLive can reject a pointer whose memory now holds a different object.
            _expectedVftable = cls.Vftable;

            var initSlot = Resolver.HookTarget(cls.Virtual(SlotInitialize));
            if (initSlot == 0)
            {
                Logger.Log(Name, $"FAILED: {ClassName} Initialize slot unresolved");
                return false;
            }

            try
            {
                // The Initialize hook is required: without it no instance is ever recorded, so
                // failure here aborts the install.
                _initHook = hooks.CreateHook<InitDelegate>(InitDetour, (long)initSlot);
                _initHook.Activate();
                _initHook.Enable();
            }
            catch (Exception ex)
            {
                Logger.Log(Name, $"FAILED: {ClassName} Initialize hook at 0x{initSlot:X16}: {ex.Message}");
                return false;
            }

            // The destructor hook is optional. Without it a destroyed instance is caught later,
            // when IsLive fails its vftable check.
            var dtorSlot = Resolver.HookTarget(cls.Virtual(SlotDtor));
            if (dtorSlot != 0)
            {
                try
                {
                    _dtorHook = hooks.CreateHook<DtorDelegate>(DtorDetour, (long)dtorSlot);
                    _dtorHook.Activate();
                    _dtorHook.Enable();
                }
                catch (Exception ex)
                {
                    Logger.Log(Name, $"WARN: {ClassName} dtor hook skipped: {ex.Message}");
                }
            }

            // Subclasses resolve their extra content only after both hooks are in place.
            OnResolved(hooks, cls);

            _installed = true;
            Logger.Log(Name, $"Bound {ClassName}: init=0x{initSlot:X16} vftable=0x{cls.Vftable:X16}" +
                             (InstallDetail.Length > 0 ? " " + InstallDetail : ""));
            return true;
        }

        // ---------------------------------------------------------------
        // Detours — state only, no UI work
        // ---------------------------------------------------------------
        private void InitDetour(nint thisPtr)
        {
            // The original runs first so the instance is fully initialized before OnFrame can read
            // it.
            _initHook!.OriginalFunction(thisPtr);
            if (thisPtr != nint.Zero)
            {
                _thisPtr = thisPtr;
                _justConstructed = true;
            }
        }

        private nint DtorDetour(nint thisPtr, uint flags)
        {
            // Only the tracked instance is cleared; destruction of other instances of the same
            // class is passed through untouched.
            if (thisPtr == _thisPtr)
                _thisPtr = nint.Zero;
            // The original destructor runs last, because the comparison above must use the pointer
            // before it is freed.
            return _dtorHook!.OriginalFunction(thisPtr, flags);
        }

        // ---------------------------------------------------------------
        // Per-frame: observe the instance and drive open/close/tick
        // ---------------------------------------------------------------
        public void OnFrame()
        {
            if (!_installed) return;

            // A fresh construction can land on an instance previously
            // observed open; reset first so the menu can open again.
            if (_justConstructed)
            {
                // Resetting through SetActive keeps the shared covering count balanced even when
                // the old instance never reported a close.
                _justConstructed = false;
                SetActive(false);
                _queueNextItem = false;
                OnInstanceReset();
            }

            nint p = _thisPtr;

            if (p == nint.Zero)
            {
                if (_active)
                {
                    SetActive(false);
                    SafeClose();
                }
                return;
            }

            // The pointer is dropped once it fails validation, so the check is not repeated on
            // freed memory each frame.
            if (!IsLive(p))
            {
                if (_active)
                {
                    SetActive(false);
                    SafeClose();
                }
                _thisPtr = nint.Zero;
                return;
            }

            bool show;
            try
            {
                // If IsActive throws, the open and closed state is left as it was for this frame.
                show = IsActive(p);
            }
            catch (Exception ex)
            {
                Logger.Log(Name, $"IsActive error: {ex.Message}");
                return;
            }

            if (show && !_active)
            {
                SetActive(true);
                Safe(() => OnOpen(p), "OnOpen");
            }
            else if (!show && _active)
            {
                SetActive(false);
                SafeClose();
            }
            else if (_active)
            {
                Safe(() => OnTick(p), "OnTick");
            }
        }

        /// <summary>
        /// Calls that repeat the current value return early, so the shared count changes exactly
        /// once per transition and cannot drift.
        /// </summary>
        private void SetActive(bool value)
        {
            if (value == _active) return;
            _active = value;
            if (CoversBackground)
                _coveringOpen += value ? 1 : -1;
        }

        /// <summary>
        /// Called after a fresh construction, before the instance is observed, so a subclass can
        /// drop per-instance state.
        /// </summary>
        protected virtual void OnInstanceReset() { }

        // ---------------------------------------------------------------
        // Helpers for subclasses
        // ---------------------------------------------------------------
        private unsafe bool IsLive(nint p)
        {
            // Readability is checked first so a destroyed instance is never
            // dereferenced.
            if (!SafeMemory.IsReadable(p, 8))
                return false;
            // Reads the first pointer-sized field, the vftable pointer, and compares it with the
            // resolved class vftable.
            return *(nint*)p == (nint)_expectedVftable;
        }

        /// <summary>
        /// Typed field read. Not bounds- or vftable-checked; use only within
        /// IsActive/OnTick or after deliberate validation.
        /// </summary>
        protected static unsafe T ReadField<T>(nint basePtr, int offset) where T : unmanaged
            => *(T*)((byte*)basePtr + offset);

        /// <summary>
        /// Unchecked like ReadField; the caller must make sure basePtr is readable.
        /// </summary>
        protected static unsafe nint ReadPtr(nint basePtr, int offset)
            => *(nint*)((byte*)basePtr + offset);

        // ---------------------------------------------------------------
        // Speech — route every menu utterance through ONE place.
        // ---------------------------------------------------------------
        private bool _queueNextItem;

        /// <summary>
        /// A header interrupts current speech and makes the next item queue
        /// behind it instead of cutting it off.
        /// </summary>
        protected void AnnounceHeader(string text)
        {
            // The flag is consumed by the next AnnounceItem, so only the first item after a header
            // queues behind it.
            _queueNextItem = true;
            Speak(text, interrupt: true);
        }

        protected void AnnounceItem(string text)
        {
            bool interrupt = !_queueNextItem;
            _queueNextItem = false;
            Speak(text, interrupt);
        }

        private void Speak(string text, bool interrupt)
        {
            SpeechManager.Instance?.Speak(text, interrupt);
            Logger.Debug(Name, (interrupt ? "[INT] " : "[QUE] ") + text);
        }

        private void Safe(System.Action body, string where)
        {
            try { body(); }
            catch (Exception ex) { Logger.Log(Name, $"{where} error: {ex.Message}"); }
        }

        private void SafeClose()
        {
            // Cleared so that an item spoken after a close interrupts instead of queuing behind a
            // stale header.
            _queueNextItem = false;
            Safe(OnClose, "OnClose");
            Logger.Debug(Name, "closed");
        }

        /// <summary>
        /// Hooks are disabled before the state is reset; SetActive(false) releases this menu's
        /// share of the covering count.
        /// </summary>
        public virtual void Dispose()
        {
            _initHook?.Disable();
            _dtorHook?.Disable();
            _installed = false;
            SetActive(false);
        }
    }

    /// <summary>
    /// Generic probe used during live verification: hooks one named menu
    /// class and only speaks the transitions, so a tester can confirm the
    /// lifecycle source and timing before any behaviour is built on it.
    /// </summary>
    internal sealed class MenuLifecycleProbe : VisibleFlagMenuHandler
    {
        private readonly string _className;
        private readonly bool _global;
        private readonly string _spoken;
        private bool _tickLogged;

        public MenuLifecycleProbe(string className, bool global = false)
        {
            _className = className;
            _global = global;
            _spoken = Humanize(className);
        }

        protected override string Name => "Probe:" + _className;
        protected override string ClassName => _className;
        protected override bool GlobalNamespace => _global;

        protected override void OnOpen(nint thisPtr)
        {
            _tickLogged = false;
            AnnounceHeader(_spoken + " shown");
        }

        protected override void OnTick(nint thisPtr)
        {
            if (!_tickLogged)
            {
                _tickLogged = true;
                Logger.Debug(Name, $"first tick while shown, this=0x{thisPtr:X16}");
            }
        }

        protected override void OnClose() => AnnounceHeader(_spoken + " hidden");

        /// <summary>
        /// Example: "UIQuestMenu" becomes "Quest Menu". Runs of capitals stay together, so
        /// "UIBtl_Console" becomes "Btl Console".
        /// </summary>
        private static string Humanize(string className)
        {
            string s = className;
            if (s.StartsWith("UI", StringComparison.Ordinal)) s = s[2..];
            s = s.Replace("_", " ");

            var sb = new System.Text.StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A space goes in only at a lower-to-upper boundary, and never right after an
                // underscore that was turned into a space.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) && s[i - 1] != ' ')
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
