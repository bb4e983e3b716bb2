// A plain stand-in for the Windows speech recognizer and the microphone, used where System.Speech
// does not run. The installed recognizers are the culture names in SPEECH_STUB_RECOGNIZERS
// (comma-separated); the microphone is the file named by SPEECH_STUB_MICROPHONE, and each line
// appended to it while listening is heard as one phrase.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace System.Speech.Recognition;

public enum RecognizeMode { Multiple }

public sealed class DictationGrammar { }

public sealed class RecognizerInfo
{
    internal RecognizerInfo(CultureInfo culture) => Culture = culture;
    public CultureInfo Culture { get; }
}

public sealed class RecognitionResult
{
    internal RecognitionResult(string text) => Text = text;
    public string Text { get; }
}

public sealed class RecognitionEventArgs : EventArgs
{
    internal RecognitionEventArgs(string text) => Result = new RecognitionResult(text);
    public RecognitionResult Result { get; }
}

public sealed class RecognizeCompletedEventArgs : EventArgs
{
    internal RecognizeCompletedEventArgs(Exception error) => Error = error;
    public Exception Error { get; }
}

public sealed class SpeechRecognitionEngine : IDisposable
{
    // How often the microphone file is read for newly appended lines.
    const int PollMilliseconds = 30;
    readonly object _gate = new();
    string? _microphone;
    volatile bool _listening;

    public SpeechRecognitionEngine(RecognizerInfo recognizer) =>
        Console.Error.WriteLine("speech stand-in: recognizer " + recognizer.Culture.Name);

    public event EventHandler<RecognitionEventArgs>? SpeechHypothesized;
    public event EventHandler<RecognitionEventArgs>? SpeechRecognized;
    public event EventHandler<RecognizeCompletedEventArgs>? RecognizeCompleted;

    public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() =>
        (Environment.GetEnvironmentVariable("SPEECH_STUB_RECOGNIZERS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => new RecognizerInfo(CultureInfo.GetCultureInfo(name)))
            .ToList().AsReadOnly();

    public void LoadGrammar(DictationGrammar grammar) { }

    public void SetInputToDefaultAudioDevice()
    {
        string? path = Environment.GetEnvironmentVariable("SPEECH_STUB_MICROPHONE");
        if (!File.Exists(path)) throw new InvalidOperationException("No audio input device is attached.");
        _microphone = path;
    }

    public void RecognizeAsync(RecognizeMode mode)
    {
        string path = _microphone ?? throw new InvalidOperationException("No audio input is set.");
        // Only what is said from now on is heard, so the file's end is noted before returning.
        long heard = new FileInfo(path).Length;
        _listening = true;
        new Thread(() => Listen(path, heard)) { IsBackground = true }.Start();
    }

    public void RecognizeAsyncCancel()
    {
        lock (_gate) _listening = false;
    }

    public void Dispose() => RecognizeAsyncCancel();

    void Listen(string path, long heard)
    {
        while (_listening)
        {
            Thread.Sleep(PollMilliseconds);
            byte[] said;
            try { said = ReadFrom(path, heard); }
            catch (IOException ex)
            {
                // A deleted file is a microphone that was unplugged.
                lock (_gate) if (_listening) RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(ex));
                return;
            }
            // Only whole lines are phrases: a line still being written waits for its newline.
            int end = Array.LastIndexOf(said, (byte)'\n') + 1;
            heard += end;
            foreach (string line in Encoding.UTF8.GetString(said, 0, end).Split('\n'))
                Hear(line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
    }

    static byte[] ReadFrom(string path, long offset)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        file.Seek(offset, SeekOrigin.Begin);
        var rest = new MemoryStream();
        file.CopyTo(rest);
        return rest.ToArray();
    }

    void Hear(string[] words)
    {
        if (words.Length == 0) return;
        for (int count = 1; count <= words.Length; count++) Raise(SpeechHypothesized, string.Join(' ', words, 0, count));
        Raise(SpeechRecognized, string.Join(' ', words));
    }

    // The gate keeps a cancel from slipping between the check and the event, so nothing is heard
    // after it.
    void Raise(EventHandler<RecognitionEventArgs>? handler, string text)
    {
        lock (_gate) if (_listening) handler?.Invoke(this, new RecognitionEventArgs(text));
    }
}
