/*
 * Supporting types for speech narration. The event args carry a NarrationState plus an optional
 * error string. SpeechNarrationResult reports the outcome of a start attempt. WindowsVoiceInfo
 * describes a voice by name, language tag, id and gender.
 */
using System;

namespace DataSourceExplorer.Services;

public sealed class NarrationStateChangedEventArgs : EventArgs
{
    private readonly NarrationState state;
    private readonly string? error;

    public NarrationStateChangedEventArgs(NarrationState state, string? error)
    {
        this.state = state;
        this.error = error;
    }

    public NarrationState State => this.state;

    public string? Error => this.error;
}

public sealed class SpeechNarrationResult
{
    private readonly bool success;
    private readonly string? errorCode;
    private readonly string? voiceName;
    private readonly string? languageTag;

    /// <summary>
    /// Private, so results come only from the factories: Started gives success with voice and
    /// language and no error code, while Failed gives an error code with null voice and language.
    /// </summary>
    private SpeechNarrationResult(bool success, string? errorCode, string? voiceName, string? languageTag)
    {
        this.success = success;
        this.errorCode = errorCode;
        this.voiceName = voiceName;
        this.languageTag = languageTag;
    }

    public bool Success => this.success;

    public string? ErrorCode => this.errorCode;

    public string? VoiceName => this.voiceName;

    public string? LanguageTag => this.languageTag;

    public static SpeechNarrationResult Started(string voiceName, string languageTag)
    {
        return new SpeechNarrationResult(true, null, voiceName, languageTag);
    }

    public static SpeechNarrationResult Failed(string errorCode)
    {
        return new SpeechNarrationResult(false, errorCode, null, null);
    }
}

public sealed record WindowsVoiceInfo(string DisplayName, string LanguageTag, string Id, string Gender);

public enum NarrationState
{
    Idle,
    Unavailable,
    NoMatchingVoice,
    Synthesizing,
    Playing,
    Paused,
    Stopped,
    Completed,
    Failed
}
