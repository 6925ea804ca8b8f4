using System;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Native
{
    /// <summary>
    /// Finds IDXGISwapChain::Present by building a throw-away D3D11 device and swap chain on a
    /// hidden window and reading the swap chain's vtable. Every swap chain in the process shares
    /// that vtable, so the address is the one the game's own Present goes through.
    /// </summary>
    internal static unsafe class D3D11Interop
    {
        private const string Tag = "DX11";

        // IUnknown (3) + IDXGIObject (4) + IDXGIDeviceSubObject::GetDevice (1) come before Present.
        private const int PresentSlot = 8;
        private const int ReleaseSlot = 2;

        private const int D3D_DRIVER_TYPE_HARDWARE = 1;
        private const uint D3D11_SDK_VERSION = 7;
        private const uint DXGI_FORMAT_R8G8B8A8_UNORM = 28;
        private const uint DXGI_USAGE_RENDER_TARGET_OUTPUT = 0x20;

        [StructLayout(LayoutKind.Sequential)]
        private struct DXGI_SWAP_CHAIN_DESC
        {
            public uint Width, Height, RefreshNumerator, RefreshDenominator, Format, ScanlineOrdering, Scaling;
            public uint SampleCount, SampleQuality;
            public uint BufferUsage, BufferCount;
            public nint OutputWindow;
            public int Windowed;
            public uint SwapEffect, Flags;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(nint hwnd);

        [DllImport("d3d11.dll")]
        private static extern int D3D11CreateDeviceAndSwapChain(nint adapter, int driverType, nint software, uint flags,
            nint featureLevels, uint featureLevelCount, uint sdkVersion, ref DXGI_SWAP_CHAIN_DESC desc,
            out nint swapChain, out nint device, nint featureLevel, out nint context);

        /// <summary>Returns the Present address, or 0 when no dummy device could be made.</summary>
        public static nint GetPresentAddress()
        {
            nint window = nint.Zero, swapChain = nint.Zero, device = nint.Zero, context = nint.Zero;
            try
            {
                // The built-in STATIC class needs no registration; the window is never shown.
                window = CreateWindowExW(0, "STATIC", "", 0, 0, 0, 100, 100, 0, 0, 0, 0);
                if (window == nint.Zero)
                {
                    Logger.Log(Tag, "Dummy window creation failed: " + Marshal.GetLastPInvokeError());
                    return nint.Zero;
                }

                var desc = new DXGI_SWAP_CHAIN_DESC
                {
                    Width = 100, Height = 100, Format = DXGI_FORMAT_R8G8B8A8_UNORM,
                    SampleCount = 1, BufferUsage = DXGI_USAGE_RENDER_TARGET_OUTPUT, BufferCount = 1,
                    OutputWindow = window, Windowed = 1,
                };
                int hr = D3D11CreateDeviceAndSwapChain(0, D3D_DRIVER_TYPE_HARDWARE, 0, 0, 0, 0, D3D11_SDK_VERSION,
                    ref desc, out swapChain, out device, 0, out context);
                if (hr < 0 || swapChain == nint.Zero)
                {
                    Logger.Log(Tag, $"Dummy device creation failed: hr=0x{hr:X8}");
                    return nint.Zero;
                }

                return (*(nint**)swapChain)[PresentSlot];
            }
            catch (Exception ex)
            {
                // No user32/d3d11 (not Windows) or a broken driver: the frame hook stays off.
                Logger.Log(Tag, "Dummy device unavailable: " + ex.Message);
                return nint.Zero;
            }
            finally
            {
                Release(swapChain);
                Release(context);
                Release(device);
                if (window != nint.Zero) DestroyWindow(window);
            }
        }

        private static void Release(nint com)
        {
            if (com != nint.Zero)
                ((delegate* unmanaged[Stdcall]<nint, uint>)(*(nint**)com)[ReleaseSlot])(com);
        }
    }
}
