/*
 * Speaks text aloud through one lazily created System.Speech synthesizer, preferring an enabled
 * installed voice whose culture name starts with "tr". Each Speak cancels anything still queued,
 * so only the latest text plays. Failures set Available to false and are never thrown to callers.
 */
using System;
using System.Linq;
using System.Speech.Synthesis;

namespace SellaNor.Helpers;

/// <summary>
/// Seslendirme. Kurulu bir Türkçe ses varsa onu seçer.
/// Ses motoru yoksa sessiz geçer.
/// </summary>
public static class SpeechService
{
    public static bool Available { get; private set; } = true;
    private static SpeechSynthesizer? _tts;

    public static void Speak(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // If Init throws, _tts stays null and the next Speak tries again.
            _tts ??= Init();
            _tts.SpeakAsyncCancelAll();
            _tts.SpeakAsync(text);
        }
        catch { Available = false; }
    }

    public static void Stop()
    {
        // Before the first Speak _tts is null, so Stop does nothing.
        try { _tts?.SpeakAsyncCancelAll(); }
        catch { }
    }

    private static SpeechSynthesizer Init()
    {
        var t = new SpeechSynthesizer();
        try
        {
            var voiceInfo = t.GetInstalledVoices()
                .FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.Name.StartsWith("tr", StringComparison.OrdinalIgnoreCase));
            if (voiceInfo is not null) t.SelectVoice(voiceInfo.VoiceInfo.Name);
        }
        catch { }
        return t;
    }
}
