/*
 * Runs a continuous dictation session on the installed Windows speech recognizer and writes each
 * result as one JSON line on stdout. Main opens a UTF-8 writer without a byte-order mark, reads
 * the language from the arguments, starts recognition, and then blocks on a gate while a
 * background thread watches stdin. Recognizer events, the stdin thread and Ctrl+C all lead to
 * Stop, which shuts down once, reports listening false and releases the gate so Main returns 0.
 * Setup failures go through FailAndExit instead, which writes an error line and a state line and
 * then ends the process at once.
 */
using System.Globalization;
using System.Speech.Recognition;
using System.Text;
using System.Text.Json;

/// <summary>
/// "Straight dictation" backend helper — continuous speech-to-text around the local
/// Windows speech recognizer (System.Speech). Tiny NDJSON contract:
///
///   --lang <tag>   (stdin: "stop" | EOF; stdout: NDJSON)
///   {"type":"partial","text":"…"}
///   {"type":"final","text":"…"}
///   {"type":"state","listening":true|false}
///   {"type":"error","code":"…","message":"…"}
///   Codes: recognizer-unavailable, audio-failed.
///
/// stdout is flushed on every write.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Shared by all emitters. While it is null, before Main assigns it, writes are dropped.
    /// </summary>
    static StreamWriter? _stdout;
    static SpeechRecognitionEngine? _engine;
    static readonly object OutputLock = new();
    /// <summary>
    /// The first Stop sets this to 1. RecognizeCompleted reads it to tell a requested stop from a
    /// failure.
    /// </summary>
    static int _stopping;
    static readonly ManualResetEventSlim ExitGate = new(false);

    static int Main(string[] args)
    {
        _stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        string lang = ParseLang(args);

        // Cancelling the default termination lets Ctrl+C go through Stop, so a final state line is
        // still written.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Stop(); };

        try
        {
            StartRecognition(lang);
        }
        catch (Exception ex)
        {
            FailAndExit("recognizer-unavailable", "Speech recognition could not be initialized: " + ex.Message);
        }

        // Stdin control loop: "stop" or EOF ends the session cleanly.
        var reader = new Thread(() =>
        {
            try
            {
                string? line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    // The match ignores surrounding whitespace and case, so " STOP " also ends the
                    // session. Any other line is ignored.
                    if (line.Trim().ToLowerInvariant() == "stop") { Stop(); return; }
                }
            }
            catch (Exception) { }
            // Reached on EOF or on a read exception, so a closed stdin ends the session the same
            // way "stop" does.
            Stop();
        }) { IsBackground = true };
        reader.Start();

        // Blocks until Stop sets the gate. Failure paths never get here, because FailAndExit
        // terminates the process.
        ExitGate.Wait();
        return 0;
    }

    static void StartRecognition(string lang)
    {
        var recognizer = PickRecognizer(lang);
        if (recognizer == null)
        {
            FailAndExit("recognizer-unavailable",
                "No Windows speech recognizer is installed for this language. Install the matching speech language pack in Settings > Time & language > Language & region.");
            return;
        }

        SpeechRecognitionEngine engine;
        try
        {
            engine = new SpeechRecognitionEngine(recognizer);
            // Default dictation grammar = free-form continuous dictation (the recognizer
            // segments on pauses by itself).
            engine.LoadGrammar(new DictationGrammar());
        }
        catch (Exception ex)
        {
            FailAndExit("recognizer-unavailable", "Speech recognizer is not available for this language: " + ex.Message);
            return;
        }
        // Assigned before the audio and start steps, so Stop (reachable through Ctrl+C during
        // setup) can cancel and dispose the engine.
        _engine = engine;

        try
        {
            engine.SetInputToDefaultAudioDevice();
        }
        catch (Exception ex)
        {
            FailAndExit("audio-failed",
                "No audio input device is available, or microphone access is blocked for desktop apps (Settings > Privacy & security > Microphone): " + ex.Message);
            return;
        }

        engine.SpeechHypothesized += (_, e) =>
        {
            string text = e.Result?.Text ?? "";
            // Empty hypotheses are dropped, so every partial line carries text.
            if (text.Length > 0) Emit("partial", text);
        };
        engine.SpeechRecognized += (_, e) =>
        {
            string text = e.Result?.Text ?? "";
            if (text.Length > 0) Emit("final", text);
        };
        // Covers audio drop-out / engine failure mid-session.
        engine.RecognizeCompleted += (_, e) =>
        {
            // RecognizeAsyncCancel in Stop also completes recognition. This flag keeps that
            // expected end from being reported as audio-failed.
            if (Volatile.Read(ref _stopping) == 1) return; // user stop — the expected end
            string detail = e.Error != null ? e.Error.Message : "recognition ended unexpectedly";
            EmitError("audio-failed", "Speech recognition stopped: " + detail);
            // Stop follows the error line with a listening false state line.
            Stop();
        };

        try
        {
            // Multiple mode keeps recognizing across pauses until cancelled, rather than ending
            // after the first phrase.
            engine.RecognizeAsync(RecognizeMode.Multiple);
        }
        catch (Exception ex)
        {
            FailAndExit("audio-failed", "Could not start speech recognition: " + ex.Message);
            return;
        }

        // Written only after the start call succeeds.
        EmitState(true);
    }

    /// <summary>
    /// Prefer the installed recognizer whose culture matches the requested language
    /// (exact culture name first, then the primary language). Falls back to the first
    /// installed recognizer so a mismatched pack still dictates in *some* language.
    /// </summary>
    static RecognizerInfo? PickRecognizer(string lang)
    {
        var installed = SpeechRecognitionEngine.InstalledRecognizers();
        if (installed.Count == 0) return null;

        CultureInfo? wanted = null;
        // An unknown tag leaves wanted null. That skips both matching loops and falls back to the
        // first installed recognizer.
        try { wanted = CultureInfo.GetCultureInfo(lang); } catch (CultureNotFoundException) { }

        if (wanted != null)
        {
            foreach (var r in installed)
            {
                if (string.Equals(r.Culture.Name, wanted.Name, StringComparison.OrdinalIgnoreCase)) return r;
            }
            foreach (var r in installed)
            {
                // For example, "en-GB" with only an en-US recognizer installed matches on "en"
                // here.
                if (string.Equals(r.Culture.TwoLetterISOLanguageName, wanted.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase)) return r;
            }
        }
        return installed[0];
    }

    static void Stop()
    {
        // Exchange lets only the first caller run the shutdown. Later calls from stdin, Ctrl+C or
        // RecognizeCompleted return at once.
        if (Interlocked.Exchange(ref _stopping, 1) == 1) return;
        // Each step is guarded, so a throwing cancel or dispose still lets the state line and gate
        // release happen.
        try { _engine?.RecognizeAsyncCancel(); } catch (Exception) { }
        try { _engine?.Dispose(); } catch (Exception) { }
        EmitState(false);
        ExitGate.Set();
    }

    // --- NDJSON emitters ---

    static void Emit(string type, string text) =>
        WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?> { ["type"] = type, ["text"] = text }));

    static void EmitError(string code, string message) =>
        WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?> { ["type"] = "error", ["code"] = code, ["message"] = message }));

    static void EmitState(bool listening) =>
        WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?> { ["type"] = "state", ["listening"] = listening }));

    static void WriteLine(string line)
    {
        // Recognizer events, the stdin thread and Ctrl+C can write concurrently. The lock keeps
        // each JSON line together with its newline.
        lock (OutputLock)
        {
            _stdout?.Write(line);
            _stdout?.Write('\n');
        }
    }

    static void FailAndExit(string code, string message)
    {
        EmitError(code, message);
        EmitState(false);
        // The exit code is 0 even on failure, so the caller learns of the failure only from the
        // error line.
        Environment.Exit(0);
    }

    static string ParseLang(string[] args)
    {
        // The loop stops one short of the end, so "--lang" needs a following value and a trailing
        // "--lang" falls back to en-US. Only the first occurrence counts.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--lang", StringComparison.Ordinal)) return args[i + 1];
        }
        return "en-US";
    }
}
