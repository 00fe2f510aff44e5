/*
 * Speaks text and SSML through System.Speech's synthesizer, loaded by reflection so the program
 * still runs where that assembly is missing. If the type is missing or creation fails, IsAvailable
 * is false and every public member does nothing. Each speak call cancels pending speech before
 * queueing the new speech.
 */
using System;
using System.Reflection;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

public sealed class SpeechService : IDisposable
{
    private readonly object? _synth;
    private readonly Type? _synthType;

    public bool IsAvailable { get; }

    public SpeechService()
    {
        _synthType = Type.GetType(
            "System.Speech.Synthesis.SpeechSynthesizer, System.Speech",
            throwOnError: false);

        if (_synthType == null)
        {
            IsAvailable = false;
            return;
        }

        try
        {
            _synth = Activator.CreateInstance(_synthType);
            // Whether the output call succeeds is not checked, so IsAvailable depends only on
            // creating the synthesizer.
            IsAvailable = _synth != null;

            // Audioausgabe explizit aktivieren (falls verfügbar)
            InvokeVoid("SetOutputToDefaultAudioDevice");
        }
        catch
        {
            IsAvailable = false;
            _synth = null;
            _synthType = null;
        }
    }

    public void SpeakText(string text)
    {
        if (!IsAvailable) return;
        if (string.IsNullOrWhiteSpace(text)) return;

        InvokeVoid("SpeakAsyncCancelAll");
        InvokeVoid("SpeakAsync", text);
    }

    public void SpeakSsml(string ssml)
    {
        if (!IsAvailable) return;
        if (string.IsNullOrWhiteSpace(ssml)) return;

        InvokeVoid("SpeakAsyncCancelAll");

        // Preferred: SpeakSsmlAsync(string)
        if (!InvokeVoid("SpeakSsmlAsync", ssml))
        {
            // Fallback: plain text
            SpeakText(ssml);
        }
    }

    public void Stop()
    {
        if (!IsAvailable) return;
        InvokeVoid("SpeakAsyncCancelAll");
    }

    public void Dispose()
    {
        try
        {
            Stop();
            if (_synth is not null) InvokeVoid("Dispose");
        }
        catch { }
    }

    private bool InvokeVoid(string methodName, params object?[] args)
    {
        if (_synth == null || _synthType == null) return false;

        try
        {
            // Overloads are matched by the runtime types of the arguments, with null arguments
            // looked up as object. A missing method or a throwing call returns false instead of
            // throwing.
            var argTypes = Array.ConvertAll(args, a => a?.GetType() ?? typeof(object));
            var method = _synthType.GetMethod(methodName, argTypes);
            if (method == null) return false;

            method.Invoke(_synth, args);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
