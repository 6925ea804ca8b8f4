using EVROTEC.Accessibility.Core;
using NAudio.Wave;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The engine renders through the phonon stand-in (binaural apply = equal-power pan), built beside
/// the tests as phonon.dll, and is pulled frame by frame through its Output. The wall cue is
/// replaced by a steady level in a mod folder of its own, so what comes out is the engine's gain.
/// </summary>
public class SpatialAudioEngineTests : IDisposable
{
    private const int Frame = 1024 * 2; // one rendered frame, interleaved stereo
    private const float Level = 0.5f;
    private const int Slot = 0;

    private readonly string _modDir = Directory.CreateTempSubdirectory().FullName;
    private readonly SpatialAudioEngine _engine;

    public SpatialAudioEngineTests()
    {
        Logger.Settings.SpeakOnlyWhenFocused = false;
        Directory.CreateDirectory(Path.Combine(_modDir, "sounds"));
        using (var wav = new WaveFileWriter(Path.Combine(_modDir, "sounds", "wall_north.wav"), new WaveFormat(44100, 16, 1)))
            wav.WriteSamples(Enumerable.Repeat(Level, 4410).ToArray(), 0, 4410);
        _engine = new SpatialAudioEngine(_modDir);
        _engine.SetActive(true);
        // Facing +Z; the engine takes cross(forward, up), so the listener's right is -X.
        _engine.UpdateListener(0, 0, 0, 0);
    }

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_modDir, true);
    }

    private float[] Pull(int frames = 1)
    {
        var buffer = new float[Frame * frames];
        Assert.Equal(buffer.Length, _engine.Output.Read(buffer, 0, buffer.Length));
        return buffer.AsSpan(buffer.Length - Frame).ToArray();
    }

    private void Source(float x, float volume)
    {
        _engine.BeginFrame();
        _engine.SetSource(Slot, SpatialAudioEngine.SoundWallNorth, x, 0, 0, volume);
        _engine.EndFrame();
    }

    private static float Peak(float[] frame, int channel) =>
        Enumerable.Range(0, frame.Length / 2).Max(i => MathF.Abs(frame[i * 2 + channel]));

    [Fact]
    public void SourceOnTheRightIsLouderOnTheRight()
    {
        Source(-2, 1f);
        var frame = Pull(10);
        Assert.True(Peak(frame, 1) > 0.4f);
        Assert.True(Peak(frame, 0) < 0.01f);
    }

    [Fact]
    public void MutedCategoryAndReleasedSlotRenderSilence()
    {
        // The four wall cues share the wall sonar switch.
        var settings = new ModSettings { AudioWallSonarEnabled = false };
        Assert.False(settings.GetAudioCategoryFor(SpatialAudioEngine.SoundWallWest).enabled);
        Source(-2, 0f);
        Assert.All(Pull(3), s => Assert.Equal(0f, s));

        Source(-2, 1f);
        Assert.True(Peak(Pull(10), 1) > 0.4f);
        // A frame without SetSource releases the slot; it fades out and then stays silent.
        _engine.BeginFrame();
        _engine.EndFrame();
        Assert.All(Pull(10), s => Assert.Equal(0f, s));
    }

    [Fact]
    public void VolumeChangeRampsInsteadOfJumping()
    {
        Source(-2, 1f);
        var before = Pull(10);
        Source(-2, 0.2f);
        var after = Pull();
        // The gain moves sample by sample from where it was, and at most 0.15 a frame.
        Assert.True(MathF.Abs(after[1] - before[^1]) < 0.01f);
        for (int i = 3; i < Frame; i += 2)
            Assert.True(after[i] <= after[i - 2] + 1e-6f);
        Assert.True(after[^1] > MathF.Tanh(Level * 0.8f));
        Assert.True(Peak(Pull(10), 1) < MathF.Tanh(Level * 0.2f) + 0.001f);
    }

    [Fact]
    public void DeactivatingSilencesAtOnceAndReactivatingFadesBackIn()
    {
        Source(-2, 1f);
        Assert.True(Peak(Pull(10), 1) > 0.4f);
        _engine.SetActive(false);
        Assert.All(Pull(), s => Assert.Equal(0f, s));
        // Sources set while inactive stay unheard.
        Source(-2, 1f);
        Assert.All(Pull(), s => Assert.Equal(0f, s));

        _engine.SetActive(true);
        Source(-2, 1f);
        var first = Pull();
        Assert.True(first[1] < 0.01f);
        Assert.True(Peak(Pull(10), 1) > 0.4f);
    }

    [Fact]
    public void InitializeOpensTheOutputDeviceAndReleasesItOnDispose()
    {
        // The shipped placeholder cues arrive in the output folder, which plays the mod folder.
        Assert.Equal(14, Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sounds"), "*.wav").Length);
        var engine = SpatialAudioEngine.Initialize(AppContext.BaseDirectory);
        Assert.NotNull(engine);
        engine.SetActive(true);
        engine.SetActive(false);
        engine.SetActive(true);
        engine.StopAll();
        engine.Dispose();
    }
}
