/*
 * Checks how SpeechManager queues, cuts off, silences and mutes speech by reading back what the
 * speech library wrote. Each test calls Speak, Flush, Silence, SetMuted or SwitchBackend on one
 * manager and then compares the output file line by line. Speak only queues a request, so nothing
 * is heard until Flush. Logger.Settings is read when the backend is switched, so the saved voice,
 * rate and volume reach the new backend then.
 */
using EVROTEC.Accessibility.Core;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// SpeechManager's rules, heard through the prism stand-in that the build puts beside the tests as
/// prism.dll: each utterance is a line of PRISM_OUTPUT, "[stop]" marks speech cut off, and
/// "[voice …]", "[rate …]", "[volume …]" mark settings that changed.
/// </summary>
public sealed class SpeechManagerTests : IDisposable
{
    private readonly Heard _heard = new();
    private readonly SpeechManager _speech;

    public SpeechManagerTests() => _speech = _heard.Speech;

    public void Dispose() => _heard.Dispose();

    /// <summary>
    /// Reads every line written so far, one utterance or marker per line, so a call before Flush
    /// returns an empty array.
    /// </summary>
    private string[] Heard() => File.ReadAllLines(_heard.Output);

    [Fact]
    public void FlushSpeaksInRequestOrderAndAnInterruptCutsWhatIsPlaying()
    {
        _speech.Speak("Menu", interrupt: true);
        _speech.Speak("First item", interrupt: false);
        _speech.Speak("Second item", interrupt: true);
        Assert.Empty(Heard());

        _speech.Flush();

        // The first request asked to interrupt but no "[stop]" precedes "Menu", because nothing
        // was playing yet; "Second item" cuts off "First item", which adds the "[stop]".
        Assert.Equal(new[] { "Menu", "First item", "[stop]", "Second item" }, Heard());
    }

    [Fact]
    public void SilenceOfAnOwnerDropsItsQueueAndStopsOnlyItsOwnSpeech()
    {
        object shop = new(), battle = new();
        _speech.Speak("shop 1", interrupt: true, shop);
        _speech.Flush();
        _speech.Speak("battle 1", interrupt: false, battle);
        _speech.Speak("shop 2", interrupt: false, shop);
        // Silencing battle drops its queued "battle 1" but writes no "[stop]", since shop's speech
        // was the last to play.
        _speech.Silence(battle); // shop spoke last, so its speech plays on
        _speech.Flush();
        _speech.Speak("battle 2", interrupt: false, battle);
        _speech.Flush();
        // Silencing shop here writes nothing because battle spoke after it; only the next call,
        // for battle, writes the final "[stop]".
        _speech.Silence(shop); // battle spoke since
        _speech.Silence(battle);

        Assert.Equal(new[] { "shop 1", "shop 2", "battle 2", "[stop]" }, Heard());
    }

    [Fact]
    public void MuteStopsSpeechAndDropsRequestsMadeWhileMuted()
    {
        _speech.Speak("one", interrupt: true);
        _speech.Flush();
        // Muting writes a "[stop]" for "one", and "while muted" is dropped rather than held until
        // unmuting.
        _speech.SetMuted(true);
        _speech.Speak("while muted", interrupt: true);
        _speech.SetMuted(false);
        _speech.Speak("two", interrupt: false);
        _speech.Flush();

        Assert.Equal(new[] { "one", "[stop]", "two" }, Heard());
    }

    [Theory]
    [InlineData("")]
    [InlineData("{is05000}{n1} ")]
    public void TextWithNothingLeftToSayIsNotSpoken(string text)
    {
        _speech.Speak(text, interrupt: true);
        _speech.Speak("next", interrupt: false);
        _speech.Flush();

        // An interrupting request with nothing left to say writes neither a line nor a "[stop]",
        // so "next" is the only output.
        Assert.Equal(new[] { "next" }, Heard());
    }

    [Fact]
    public void APrismLibraryThatCannotLoadLeavesSpeechOffInsteadOfFailingTheStart()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "prism.dll"), "not a library");
            // The file has the library's name but is not a library, and Initialize must return a
            // manager with IsInitialized false instead of throwing.
            Assert.False(SpeechManager.Initialize(folder).IsInitialized);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void EngineSwitchAppliesSavedVoiceRateAndVolumeToTheNewBackend()
    {
        _speech.Speak("before", interrupt: true);
        _speech.Flush();
        Logger.Settings.SpeechVoice = "Soprano";
        Logger.Settings.SpeechRatePercent = 150;
        Logger.Settings.SpeechVolumePercent = 0;

        // An unknown backend id returns false.
        Assert.False(_speech.SwitchBackend(12345));
        Assert.True(_speech.SwitchBackend(0)); // 0 asks the registry for its best backend
        _speech.Speak("after", interrupt: false);
        _speech.Flush();

        // The saved rate of 150 reaches the backend as 1.00 and the saved volume of 0 as 0.01.
        Assert.Equal(new[] { "before", "[stop]", "[voice Soprano]", "[rate 1.00]", "[volume 0.01]", "after" },
            Heard());
    }
}
