using System.Diagnostics;
using Xunit;

namespace DictationHelper.Tests;

/// <summary>
/// Starts the built helper the way the desktop app does: `dotnet DictationHelper.dll` with piped
/// stdin, stdout and stderr, the stand-in's recognizers set and its microphone a temporary file.
/// Every read has a timeout, so a broken job fails instead of hanging.
/// </summary>
sealed class HelperRun : IDisposable
{
    public const string Stopped = """{"type":"state","listening":false}""";
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    readonly Process _process;

    public HelperRun(string recognizers, bool microphone = true, params string[] args)
    {
        if (!microphone) File.Delete(Microphone);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DictationHelper.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["SPEECH_STUB_RECOGNIZERS"] = recognizers;
        start.Environment["SPEECH_STUB_MICROPHONE"] = Microphone;
        _process = Process.Start(start)!;
    }

    public string Microphone { get; } = Path.GetTempFileName();
    public int Id => _process.Id;
    public StreamWriter Input => _process.StandardInput;

    public string? Next() => Wait(_process.StandardOutput.ReadLineAsync());

    // The stand-in names the recognizer that the language choice gave it on stderr.
    public string? Chosen() => Wait(_process.StandardError.ReadLineAsync());

    public void AssertStoppedOnce()
    {
        string[] rest = Wait(_process.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(_process.WaitForExit(Timeout));
        Assert.Single(rest, Stopped);
        Assert.Equal(Stopped, rest[^1]);
        Assert.Equal(0, _process.ExitCode);
    }

    static T Wait<T>(Task<T> task) => task.WaitAsync(Timeout).GetAwaiter().GetResult();

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        File.Delete(Microphone);
    }
}
