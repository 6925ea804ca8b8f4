using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// Speech as the prism stand-in (built beside the tests as prism.dll) writes it: SpeechManager is
/// started from the test output folder with PRISM_OUTPUT pointed at a fresh file, one utterance a
/// line, "[stop]" where speech was cut off.
/// </summary>
internal sealed class Heard : IDisposable
{
    // The stand-in reads PRISM_OUTPUT through the C runtime, which
    // Environment.SetEnvironmentVariable does not reach on this platform.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    public readonly string Output = Path.GetTempFileName();
    public readonly SpeechManager Speech;

    public Heard()
    {
        // No window system here, so speech is not gated on focus.
        Logger.Settings.SpeakOnlyWhenFocused = false;
        Logger.Settings.SpeechEngineId = 0;
        Logger.Settings.SpeechVoice = "";
        Logger.Settings.SpeechRatePercent = 50;
        Logger.Settings.SpeechVolumePercent = 100;
        SetEnv("PRISM_OUTPUT", Output, 1);
        // The test output folder plays the mod folder.
        Speech = SpeechManager.Initialize(AppContext.BaseDirectory);
    }

    /// <summary>What was said so far, after the frame's flush that hands queued speech to the backend.</summary>
    public string[] Lines()
    {
        Speech.Flush();
        return File.ReadAllLines(Output);
    }

    public void Dispose()
    {
        Speech.Dispose();
        File.Delete(Output);
    }
}
