/*
 * Narrates text through Windows speech synthesis: SpeakAsync picks the best installed voice for a
 * culture, synthesizes the text to a stream, copies it into a temporary WAV file and hands that
 * file to a WPF MediaPlayer, which starts playing once the media opens. A generation counter is
 * bumped by every new request, by Stop and by Dispose, so async continuations and player events
 * that finish late can see they are stale and drop out. syncRoot guards the player, the temp file
 * path and the state flags, and StateChanged is raised after the lock is released. Each player has
 * one temp file, which is deleted whenever that player is stopped, ends, fails or is replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DataSourceExplorer.Properties;
using Windows.Foundation.Metadata;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace DataSourceExplorer.Services
{
    public sealed class WindowsSpeechNarrator : IDisposable
    {
        /// <summary>
        /// Full WinRT type name that IsAvailable probes through ApiInformation before any
        /// synthesizer is created.
        /// </summary>
        private const string SpeechSynthesizerTypeName =
            "Windows.Media.SpeechSynthesis.SpeechSynthesizer";

        /// <summary>
        /// Guards player, outputFilePath and the public state flags; every path raises StateChanged
        /// only after leaving the lock, so handlers never run while it is held.
        /// </summary>
        private readonly object syncRoot = new();

        /// <summary>
        /// Current player, or null when nothing is loaded; StartPlayback stops and closes the
        /// previous one before replacing it.
        /// </summary>
        private System.Windows.Media.MediaPlayer player;
        /// <summary>
        /// Temp WAV played by the current player; StopCurrentPlaybackOnly deletes it together with
        /// the player.
        /// </summary>
        private string outputFilePath;
        /// <summary>
        /// Request counter, written with Interlocked and read with Volatile.Read because async
        /// continuations and player events check it outside the lock; a handler holding an older
        /// value sees a mismatch and does nothing.
        /// </summary>
        private long generation;
        /// <summary>
        /// Set by Dispose; Stop then does nothing, and SpeakAsync and StartPlayback throw through
        /// ThrowIfDisposed.
        /// </summary>
        private bool disposed;

        public event EventHandler<NarrationStateChangedEventArgs> StateChanged;

        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Needs Windows 10 build 10240 and the synthesizer type; any exception from
                    // the probe counts as unavailable.
                    return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240, 0) &&
                           ApiInformation.IsTypePresent(SpeechSynthesizerTypeName);
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsSpeaking { get; private set; }

        public bool IsPaused { get; private set; }

        public bool IsSynthesizing { get; private set; }

        public string ActiveVoiceName { get; private set; }

        public CultureInfo ActiveVoiceCulture { get; private set; }

        public string ActiveVoiceLanguageTag { get; private set; }

        public NarrationState State { get; private set; } = NarrationState.Idle;

        public async Task<SpeechNarrationResult> SpeakAsync(
            string text,
            CultureInfo culture,
            CancellationToken cancellationToken = default)
        {
            // Blank text fails at once, without changing state or raising events.
            if (string.IsNullOrWhiteSpace(text))
            {
                return SpeechNarrationResult.Failed(Strings.Narration_ErrorNoText);
            }

            if (!IsAvailable)
            {
                SetState(
                    NarrationState.Unavailable,
                    isSpeaking: false,
                    isPaused: false,
                    isSynthesizing: false,
                    Strings.Narration_ErrorUnavailable);

                return SpeechNarrationResult.Failed(Strings.Narration_ErrorUnavailable);
            }

            // Checked only after availability, so a disposed narrator on an unsupported system
            // still reports Unavailable instead of throwing.
            ThrowIfDisposed();

            // Any explicit new request stops the previous utterance first.
            InvalidateCurrentRequestAndPlayer(notify: false);

            // Invalidation already bumped the counter, so this request gets its own value: if
            // generation was 4, invalidation makes it 5 and this request owns 6; a Stop during
            // synthesis makes it 7 and every check below then bails out.
            long requestGeneration = Interlocked.Increment(ref generation);

            VoiceInformation voice;
            CultureInfo activeCulture;

            try
            {
                // Voice lookup enumerates the installed voices and can throw, for example on a
                // null culture; that is reported as Failed.
                voice = FindBestVoice(culture, out activeCulture);
            }
            catch (Exception exception)
            {
                SetState(NarrationState.Failed, false, false, false, exception.Message);
                return SpeechNarrationResult.Failed(exception.Message);
            }

            // No voice scored above zero, so the active voice properties are cleared rather than
            // left describing an earlier request.
            if (voice is null || activeCulture is null)
            {
                ActiveVoiceName = null;
                ActiveVoiceCulture = null;
                ActiveVoiceLanguageTag = null;

                SetState(NarrationState.NoMatchingVoice, false, false, false, Strings.Narration_ErrorNoMatchingVoice);

                return SpeechNarrationResult.Failed(Strings.Narration_ErrorNoMatchingVoice);
            }

            // Falls back from Description to DisplayName to the language tag, so a voice with both
            // names blank shows as its tag, e.g. "en-US".
            ActiveVoiceName = !string.IsNullOrWhiteSpace(voice.Description)
                ? voice.Description
                : !string.IsNullOrWhiteSpace(voice.DisplayName)
                    ? voice.DisplayName
                    : voice.Language;

            ActiveVoiceCulture = activeCulture;
            ActiveVoiceLanguageTag = voice.Language;

            // IsSpeaking is already true before any audio exists; Pause refuses while
            // IsSynthesizing is set, and MediaOpened clears it later.
            SetState(NarrationState.Synthesizing, isSpeaking: true, isPaused: false, isSynthesizing: true);

            // Tracks the temp file only while this method owns it, so that the catch blocks know
            // what to delete.
            string temporaryFilePath = null;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var synthesizer = new SpeechSynthesizer();
                synthesizer.Voice = voice;

                using SpeechSynthesisStream stream = await synthesizer
                    .SynthesizeTextToStreamAsync(text)
                    .AsTask()
                    .ConfigureAwait(true);

                // The token covers cancellation by the caller, and the generation check below
                // covers a Stop or a newer SpeakAsync that ran during the await.
                cancellationToken.ThrowIfCancellationRequested();

                // A newer request now owns the state, so this one returns without touching it.
                if (requestGeneration != Volatile.Read(ref generation))
                {
                    return SpeechNarrationResult.Failed(Strings.Narration_ErrorCancelled);
                }

                // The file is created only after synthesis succeeds, so a request cancelled during
                // synthesis leaves nothing on disk.
                temporaryFilePath = CreateTemporaryWavFilePath();

                await CopySpeechStreamToFileAsync(stream, temporaryFilePath, cancellationToken)
                    .ConfigureAwait(true);

                cancellationToken.ThrowIfCancellationRequested();

                // The file is already written here, so a stale request deletes it itself before
                // returning.
                if (requestGeneration != Volatile.Read(ref generation))
                {
                    DeleteTemporaryFile(temporaryFilePath);
                    return SpeechNarrationResult.Failed(Strings.Narration_ErrorCancelled);
                }

                // StartPlayback takes ownership through outputFilePath; clearing the local keeps
                // the catch blocks from deleting a file that is being played.
                StartPlayback(temporaryFilePath, requestGeneration);
                temporaryFilePath = null;

                // Started only means playback was requested; Playing is raised later, by
                // MediaOpened.
                return SpeechNarrationResult.Started(ActiveVoiceName, ActiveVoiceLanguageTag);
            }
            catch (OperationCanceledException)
            {
                if (temporaryFilePath is not null)
                {
                    DeleteTemporaryFile(temporaryFilePath);
                }

                // Only the request that still owns the generation sets Stopped, so a cancelled
                // stale request cannot overwrite a newer request's state.
                if (requestGeneration == Volatile.Read(ref generation))
                {
                    SetState(NarrationState.Stopped, false, false, false);
                }

                return SpeechNarrationResult.Failed(Strings.Narration_ErrorCancelled);
            }
            catch (Exception exception)
            {
                if (temporaryFilePath is not null)
                {
                    DeleteTemporaryFile(temporaryFilePath);
                }

                if (requestGeneration == Volatile.Read(ref generation))
                {
                    SetState(NarrationState.Failed, false, false, false, exception.Message);
                }

                return SpeechNarrationResult.Failed(exception.Message);
            }
        }

        /// <summary>
        /// Ignored when nothing is loaded, when already paused or while synthesizing; the state
        /// changes under the lock and the event is raised after it.
        /// </summary>
        public void Pause()
        {
            lock (syncRoot)
            {
                if (player is null || !IsSpeaking || IsPaused || IsSynthesizing)
                {
                    return;
                }

                player.Pause();
                IsPaused = true;
                State = NarrationState.Paused;
            }

            RaiseState(NarrationState.Paused);
        }

        /// <summary>
        /// Needs a paused player; pausing is refused during synthesis, so a paused player has
        /// always finished loading.
        /// </summary>
        public void Resume()
        {
            lock (syncRoot)
            {
                if (player is null || !IsSpeaking || !IsPaused)
                {
                    return;
                }

                player.Play();
                IsPaused = false;
                State = NarrationState.Playing;
            }

            RaiseState(NarrationState.Playing);
        }

        /// <summary>
        /// Raises Stopped even when nothing was playing, and invalidates any SpeakAsync still in
        /// flight.
        /// </summary>
        public void Stop()
        {
            if (disposed)
            {
                return;
            }

            InvalidateCurrentRequestAndPlayer(notify: true);
        }

        /// <summary>
        /// Uses the same scoring as SpeakAsync: true when any voice scores above zero, false on any
        /// exception.
        /// </summary>
        public bool HasVoiceForCulture(CultureInfo culture)
        {
            if (!IsAvailable)
            {
                return false;
            }

            try
            {
                return FindBestVoice(culture, out _) is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sorted by language tag ordinally, then by display name in the current culture; a null
        /// DisplayName falls back to the tag, and unavailability or any error gives an empty array.
        /// </summary>
        public IReadOnlyList<WindowsVoiceInfo> GetInstalledVoices()
        {
            if (!IsAvailable)
            {
                return Array.Empty<WindowsVoiceInfo>();
            }

            try
            {
                return SpeechSynthesizer.AllVoices
                    .Select(voice => new WindowsVoiceInfo(
                        voice.DisplayName ?? voice.Language,
                        voice.Language ?? string.Empty,
                        voice.Id ?? string.Empty,
                        voice.Gender.ToString()))
                    .OrderBy(voice => voice.LanguageTag, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(voice => voice.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<WindowsVoiceInfo>();
            }
        }

        /// <summary>
        /// Skips voices whose tag is blank, does not parse, or scores zero, and adds 20 to the
        /// system default voice; because the comparison is strict, among equal scores the first
        /// voice found wins unless the default breaks the tie. Example: for "en-GB", an en-GB voice
        /// scores 1000, while a default en-US voice scores 750 + 20 = 770. matchedCulture is the
        /// voice's own culture, not the requested one.
        /// </summary>
        private static VoiceInformation FindBestVoice(
            CultureInfo requestedCulture,
            out CultureInfo matchedCulture)
        {
            matchedCulture = null;

            IReadOnlyList<VoiceInformation> voices = SpeechSynthesizer.AllVoices;
            if (voices is null || voices.Count == 0)
            {
                return null;
            }

            VoiceInformation bestVoice = null;
            CultureInfo bestCulture = null;
            int bestScore = 0;

            VoiceInformation defaultVoice = null;
            try
            {
                // DefaultVoice can throw; the score bonus is optional, so the failure is ignored.
                defaultVoice = SpeechSynthesizer.DefaultVoice;
            }
            catch
            {
                // Without a default voice, scoring proceeds without its bonus.
            }

            foreach (VoiceInformation voice in voices)
            {
                if (voice is null || string.IsNullOrWhiteSpace(voice.Language))
                {
                    continue;
                }

                CultureInfo voiceCulture;

                try
                {
                    voiceCulture = CultureInfo.GetCultureInfo(voice.Language);
                }
                catch (CultureNotFoundException)
                {
                    continue;
                }

                int score = ScoreCultureMatch(requestedCulture, voiceCulture);
                if (score <= 0)
                {
                    continue;
                }

                if (defaultVoice is not null &&
                    string.Equals(defaultVoice.Id, voice.Id, StringComparison.OrdinalIgnoreCase))
                {
                    score += 20;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    bestVoice = voice;
                    bestCulture = voiceCulture;
                }
            }

            matchedCulture = bestCulture;
            return bestVoice;
        }

        /// <summary>
        /// Tiers are exact name 1000, Persian or Chinese family 950, requested equal to the
        /// candidate's parent 900 (e.g. "fr" against "fr-FR"), and the same two-letter language 850
        /// for a neutral request or 750 otherwise (e.g. "fr-CA" against "fr-FR" gives 750).
        /// </summary>
        private static int ScoreCultureMatch(
            CultureInfo requested,
            CultureInfo candidate)
        {
            if (string.Equals(requested.Name, candidate.Name, StringComparison.OrdinalIgnoreCase))
            {
                return 1000;
            }

            // Persian and Chinese requests stop here: a voice in the same family scores 950 and
            // any other voice scores 0, even one the later rules would match. E.g. a "zh-CN" voice
            // for a "zh-TW" request scores 950.
            if (IsPersianCulture(requested))
            {
                return IsPersianCulture(candidate) ? 950 : 0;
            }

            if (IsChineseCulture(requested))
            {
                return IsChineseCulture(candidate) ? 950 : 0;
            }

            if (string.Equals(requested.Name, candidate.Parent.Name, StringComparison.OrdinalIgnoreCase))
            {
                return 900;
            }

            if (string.Equals(
                    requested.TwoLetterISOLanguageName,
                    candidate.TwoLetterISOLanguageName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return requested.IsNeutralCulture ? 850 : 750;
            }

            return 0;
        }

        /// <summary>
        /// The parent check also covers other specific cultures whose parent is the neutral "fa".
        /// </summary>
        private static bool IsPersianCulture(CultureInfo culture)
        {
            string name = culture.Name;

            return name.Equals("fa", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("fa-IR", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("fa-AF", StringComparison.OrdinalIgnoreCase)
                   || culture.Parent.Name.Equals("fa", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsChineseCulture(CultureInfo culture)
        {
            string name = culture.Name;

            return name.Equals("zh", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("zh-TW", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase)
                   || culture.Parent.Name.Equals("zh", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the WinRT stream through a DataReader in chunks of at most 64 KB; e.g. a
        /// 150,000-byte stream loads 65,536, then 65,536, then 18,928 bytes. The loop ends when
        /// nothing remains or a load returns zero bytes.
        /// </summary>
        private static async Task CopySpeechStreamToFileAsync(
            SpeechSynthesisStream stream,
            string filePath,
            CancellationToken cancellationToken)
        {
            stream.Seek(0);

            using IInputStream inputStream = stream.GetInputStreamAt(0);
            using var reader = new DataReader(inputStream);

            await using var output = new FileStream(
                filePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                64 * 1024,
                useAsync: true);

            // The size is read once, and this count alone bounds the loop.
            ulong remaining = stream.Size;

            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var count = (uint)Math.Min(64UL * 1024UL, remaining);
                uint loaded = await reader.LoadAsync(count).AsTask().ConfigureAwait(true);

                if (loaded == 0)
                {
                    break;
                }

                // The buffer is sized to the bytes loaded because ReadBytes fills the whole array.
                var buffer = new byte[loaded];
                reader.ReadBytes(buffer);

                await output.WriteAsync(buffer, cancellationToken)
                    .ConfigureAwait(true);

                remaining -= loaded;
            }

            await output.FlushAsync(cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Replaces any previous player and its file, then registers handlers that first check the
        /// generation and then, under the lock, that this player is still the current one.
        /// </summary>
        private void StartPlayback(string filePath, long requestGeneration)
        {
            // Play is deferred until MediaOpened so playback starts only after the file is loaded.
            ThrowIfDisposed();

            lock (syncRoot)
            {
                StopCurrentPlaybackOnly(deleteTemporaryFile: true);

                outputFilePath = filePath;

                var nextPlayer = new System.Windows.Media.MediaPlayer();
                player = nextPlayer;

                nextPlayer.MediaOpened += (_, _) =>
                {
                    // This quick check outside the lock drops events from stale requests; the
                    // identity check inside rejects a player that was already stopped and
                    // replaced.
                    if (requestGeneration != Volatile.Read(ref generation))
                    {
                        return;
                    }

                    lock (syncRoot)
                    {
                        if (!ReferenceEquals(player, nextPlayer))
                        {
                            return;
                        }

                        IsSpeaking = true;
                        IsSynthesizing = false;
                        IsPaused = false;
                        State = NarrationState.Playing;
                        nextPlayer.Play();
                    }

                    RaiseState(NarrationState.Playing);
                };

                // Both ending and failure tear down the player and its temp file through
                // CompleteCurrentPlayback and report a terminal state.
                nextPlayer.MediaEnded += (_, _) =>
                    CompleteCurrentPlayback(nextPlayer, requestGeneration, NarrationState.Completed);

                nextPlayer.MediaFailed += (_, args) =>
                    CompleteCurrentPlayback(
                        nextPlayer,
                        requestGeneration,
                        NarrationState.Failed,
                        args.ErrorException?.Message ?? Strings.Narration_ErrorPlaybackFailed);

                // Open loads the media asynchronously; MediaOpened or MediaFailed follows later.
                nextPlayer.Open(new Uri(filePath, UriKind.Absolute));
            }
        }

        /// <summary>
        /// Ignores events from a stale generation or from a replaced player; otherwise it tears
        /// down under the lock and raises the terminal state with its optional error after the
        /// lock.
        /// </summary>
        private void CompleteCurrentPlayback(
            System.Windows.Media.MediaPlayer completedPlayer,
            long completedGeneration,
            NarrationState terminalState,
            string error = null)
        {
            if (completedGeneration != Volatile.Read(ref generation))
            {
                return;
            }

            lock (syncRoot)
            {
                if (!ReferenceEquals(player, completedPlayer))
                {
                    return;
                }

                StopCurrentPlaybackOnly(deleteTemporaryFile: true);

                IsSpeaking = false;
                IsPaused = false;
                IsSynthesizing = false;
                State = terminalState;
            }

            RaiseState(terminalState, error);
        }

        private void InvalidateCurrentRequestAndPlayer(bool notify)
        {
            // Incremented before taking the lock, so in-flight requests and player handlers
            // already see that they are stale while this call waits.
            Interlocked.Increment(ref generation);

            lock (syncRoot)
            {
                StopCurrentPlaybackOnly(deleteTemporaryFile: true);

                IsSpeaking = false;
                IsPaused = false;
                IsSynthesizing = false;
                State = NarrationState.Stopped;
            }

            if (notify)
            {
                RaiseState(NarrationState.Stopped);
            }
        }

        /// <summary>
        /// Every caller holds syncRoot. Failures from Stop and Close are swallowed, so the player
        /// is always cleared and the file still deleted.
        /// </summary>
        private void StopCurrentPlaybackOnly(bool deleteTemporaryFile = false)
        {
            if (player is not null)
            {
                try
                {
                    player.Stop();
                }
                catch
                {
                }

                try
                {
                    player.Close();
                }
                catch
                {
                }

                player = null;
            }

            if (deleteTemporaryFile && !string.IsNullOrWhiteSpace(outputFilePath))
            {
                DeleteTemporaryFile(outputFilePath);
                outputFilePath = null;
            }
        }

        /// <summary>
        /// Writes all four fields together under the lock, then raises the event outside it.
        /// </summary>
        private void SetState(
            NarrationState state,
            bool isSpeaking,
            bool isPaused,
            bool isSynthesizing,
            string error = null)
        {
            lock (syncRoot)
            {
                State = state;
                IsSpeaking = isSpeaking;
                IsPaused = isPaused;
                IsSynthesizing = isSynthesizing;
            }

            RaiseState(state, error);
        }

        /// <summary>
        /// Handlers run synchronously on whatever thread calls this, which can be a player event or
        /// an async continuation.
        /// </summary>
        private void RaiseState(NarrationState state, string error = null)
        {
            StateChanged?.Invoke(this, new NarrationStateChangedEventArgs(state, error));
        }

        private static string CreateTemporaryWavFilePath()
        {
            // The directory is created on demand, and the GUID in "N" format makes each file name
            // unique.
            string directory = Path.Combine(Path.GetTempPath(), "DataSourceExplorer", "Speech");
            Directory.CreateDirectory(directory);

            return Path.Combine(directory, $"speech-{Guid.NewGuid():N}.wav");
        }

        /// <summary>
        /// A missing file and any delete error, such as a file still in use, are ignored.
        /// </summary>
        private static void DeleteTemporaryFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(WindowsSpeechNarrator));
            }
        }

        /// <summary>
        /// Stops playback without raising Stopped, then clears the voice details and drops all
        /// StateChanged subscribers; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            InvalidateCurrentRequestAndPlayer(notify: false);
            disposed = true;
            ActiveVoiceName = null;
            ActiveVoiceCulture = null;
            ActiveVoiceLanguageTag = null;
            StateChanged = null;
        }
    }
}
