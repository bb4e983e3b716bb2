using System.Diagnostics;
using Xunit;

namespace DictationHelper.Tests;

public class DictationHelperTests
{
    const string Listening = """{"type":"state","listening":true}""";

    /// <summary>
    /// With $$, only double braces interpolate, so the single braces stay literal JSON.
    /// </summary>
    static string Line(string type, string text) => $$"""{"type":"{{type}}","text":"{{text}}"}""";

    [Fact]
    public void EachAppendedPhraseGivesGrowingPartialsThenOneFinal()
    {
        using var run = new HelperRun("en-US");
        Assert.Equal(Listening, run.Next());
        File.AppendAllText(run.Microphone, "hello big world\ngood bye\n");
        string[] heard =
        [
            Line("partial", "hello"), Line("partial", "hello big"), Line("partial", "hello big world"),
            Line("final", "hello big world"), Line("partial", "good"), Line("partial", "good bye"), Line("final", "good bye"),
        ];
        foreach (string line in heard) Assert.Equal(line, run.Next());
        run.Input.WriteLine("stop");
        run.AssertStoppedOnce();
    }

    [Theory]
    [InlineData("en-US", "en-US")] // the same culture
    [InlineData("en-GB", "en-US")] // the same primary language
    [InlineData("fr-FR", "de-DE")] // the first installed
    [InlineData(null, "en-US")] // a trailing --lang with no value
    public void LanguagePicksTheCultureThenItsLanguageThenTheFirstInstalled(string? lang, string chosen)
    {
        // Installed order is de-DE then en-US, so fr-FR, which matches neither culture nor
        // language, falls to de-DE; a null lang leaves "--lang" as the last argument.
        using var run = new HelperRun("de-DE,en-US", true, lang == null ? ["--lang"] : ["--lang", lang]);
        Assert.Equal("speech stand-in: recognizer " + chosen, run.Chosen());
    }

    [Theory]
    [InlineData("line")]
    [InlineData("end of input")]
    [InlineData("SIGINT")]
    public void StopLineEndOfInputAndCtrlCEachStopOnce(string how)
    {
        using var run = new HelperRun("en-US");
        Assert.Equal(Listening, run.Next());
        // The padding and capital letter require the stop line to match after trimming, whatever
        // its case.
        if (how == "line") run.Input.WriteLine(" Stop ");
        else if (how == "end of input") run.Input.Close();
        else Process.Start("kill", $"-INT {run.Id}").WaitForExit();
        run.AssertStoppedOnce();
    }

    [Theory]
    [InlineData("", true, "recognizer-unavailable")]
    [InlineData("en-US", false, "audio-failed")]
    public void MissingRecognizerOrMicrophoneIsReportedThenStops(string recognizers, bool microphone, string code)
    {
        // An empty list installs no recognizer, and microphone false deletes the temp file so
        // setting the input throws.
        using var run = new HelperRun(recognizers, microphone);
        Assert.Contains($"\"code\":\"{code}\"", run.Next());
        run.AssertStoppedOnce();
    }

    [Fact]
    public void MicrophoneDroppingOutMidSessionIsReportedThenStops()
    {
        using var run = new HelperRun("en-US");
        Assert.Equal(Listening, run.Next());
        File.Delete(run.Microphone);
        Assert.Contains("""{"type":"error","code":"audio-failed","message":"Speech recognition stopped: """, run.Next());
        run.AssertStoppedOnce();
    }
}
