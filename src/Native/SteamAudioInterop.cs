using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Native;

/// <summary>
/// P/Invoke bindings to phonon.dll, the Steam Audio renderer: a context, an HRTF, binaural effects
/// made from it and the deinterleaved audio buffers they read and write. Layouts and enum values are
/// those of the library's C API; only the members SpatialAudioEngine uses are declared.
/// </summary>
internal static class SteamAudioInterop
{
    private const string Lib = "phonon.dll";

    public enum IPLerror
    {
        Success = 0,
    }

    public enum IPLSIMDLevel
    {
        AVX2 = 3,
    }

    public enum IPLHRTFType
    {
        Default = 0,
    }

    public enum IPLHRTFNormType
    {
        None = 0,
    }

    public enum IPLHRTFInterpolation
    {
        Bilinear = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IPLContextSettings
    {
        public uint version;
        public nint logCallback;
        public nint allocateCallback;
        public nint freeCallback;
        public IPLSIMDLevel simdLevel;
        // IPLContextFlags: a bit set, 0 asks for no extra behaviour.
        public int flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IPLAudioSettings
    {
        public int samplingRate;
        public int frameSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IPLHRTFSettings
    {
        public IPLHRTFType type;
        public nint sofaFileName;
        public nint sofaData;
        public int sofaDataSize;
        public float volume;
        public IPLHRTFNormType normType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IPLBinauralEffectSettings
    {
        public nint hrtf;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IPLVector3
    {
        public float x;
        public float y;
        public float z;

        public IPLVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IPLBinauralEffectParams
    {
        public IPLVector3 direction;
        public IPLHRTFInterpolation interpolation;
        public float spatialBlend;
        public nint hrtf;
        public nint peakDelays;
    }

    /// <summary>
    /// One pointer per channel in data, each to numSamples floats.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IPLAudioBuffer
    {
        public int numChannels;
        public int numSamples;
        public float** data;
    }

    [DllImport(Lib)]
    public static extern IPLerror iplContextCreate(ref IPLContextSettings settings, out nint context);

    [DllImport(Lib)]
    public static extern void iplContextRelease(ref nint context);

    [DllImport(Lib)]
    public static extern IPLerror iplHRTFCreate(nint context, ref IPLAudioSettings audioSettings, ref IPLHRTFSettings hrtfSettings, out nint hrtf);

    [DllImport(Lib)]
    public static extern void iplHRTFRelease(ref nint hrtf);

    [DllImport(Lib)]
    public static extern IPLerror iplBinauralEffectCreate(nint context, ref IPLAudioSettings audioSettings, ref IPLBinauralEffectSettings effectSettings, out nint effect);

    [DllImport(Lib)]
    public static extern void iplBinauralEffectRelease(ref nint effect);

    [DllImport(Lib)]
    public static extern void iplBinauralEffectReset(nint effect);

    // The library returns an IPLAudioEffectState (whether a tail remains), which the engine does
    // not read: a binaural effect has no tail.
    [DllImport(Lib)]
    public static extern void iplBinauralEffectApply(nint effect, ref IPLBinauralEffectParams parameters, ref IPLAudioBuffer input, ref IPLAudioBuffer output);

    [DllImport(Lib)]
    public static extern IPLerror iplAudioBufferAllocate(nint context, int numChannels, int numSamples, out IPLAudioBuffer audioBuffer);

    [DllImport(Lib)]
    public static extern void iplAudioBufferFree(nint context, ref IPLAudioBuffer audioBuffer);
}
