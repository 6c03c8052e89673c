/*
 * Keeps a license-scoped clock that does not move backward when the system clock is set back, and
 * flags such rollbacks. Activation sets an anchor to the latest of these times: the system time,
 * the clock's own current reading, the license issuance time and the newest saved state for that
 * license. A Stopwatch then advances from that anchor. UtcNow moves the anchor forward when the
 * system clock runs ahead, flags a rollback when the system clock falls more than two minutes
 * behind its last accepted reading, and saves the reading about once a minute. Saved state is JSON
 * protected with DPAPI and written to state files and a registry value. Loading takes the newest
 * matching copy, and async activation can also move the clock forward using the release feed's
 * HTTP Date header.
 */
namespace AppUpdates
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using DataSourceExplorer.Configuration;
    using DataSourceExplorer.Licensing;
    using DataSourceExplorer.Services;
    using Localization;

    /// <summary>
    /// Single shared instance; every read and write of the mutable fields below happens under
    /// _sync.
    /// </summary>
    internal sealed class TrustedClock
    {
        /// <summary>
        /// LoadState ignores saved records whose Version differs from this value.
        /// </summary>
        private const int StateVersion = 1;
        /// <summary>
        /// Passed on every protect and unprotect call so DPAPI never shows a prompt.
        /// </summary>
        private const int CryptProtectUiForbidden = 1;

        // CryptProtectData flag LOCAL_MACHINE.
        private const int CryptProtectLocalMachine = 4;

        private static readonly TrustedClock SharedInstance = new();
        /// <summary>
        /// A backward system-clock step smaller than this is absorbed without setting the rollback
        /// flag.
        /// </summary>
        private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(2);
        /// <summary>
        /// UtcNow writes state only when the trusted time has advanced at least this much since the
        /// last write.
        /// </summary>
        private static readonly TimeSpan PersistInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// NativeBlob has the DATA_BLOB layout these crypt32 calls expect: a byte count followed by
        /// a pointer.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref NativeBlob dataIn,
            string description,
            ref NativeBlob optionalEntropy,
            nint reserved,
            nint promptStruct,
            int flags,
            ref NativeBlob dataOut);

        [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref NativeBlob dataIn,
            nint description,
            ref NativeBlob optionalEntropy,
            nint reserved,
            nint promptStruct,
            int flags,
            ref NativeBlob dataOut);

        /// <summary>
        /// Releases the output buffer that CryptProtectData and CryptUnprotectData allocate.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern nint LocalFree(nint memory);

        public static TrustedClock Instance => SharedInstance;

        private readonly object _sync = new();

        /// <summary>
        /// Measures time since the last anchor change; it counts elapsed time independently of the
        /// wall clock, so changing the system time does not affect it.
        /// </summary>
        private readonly Stopwatch _stopwatch = new();
        private string _licenseId = string.Empty;
        /// <summary>
        /// Trusted time at the last stopwatch restart; the current trusted reading is always
        /// _anchorUtc plus _stopwatch.Elapsed.
        /// </summary>
        private DateTimeOffset _anchorUtc;

        private struct NativeBlob
        {
            public int Size;
            public nint Data;
        }
        /// <summary>
        /// Trusted time of the last completed Persist; reset to MinValue on activation.
        /// </summary>
        private DateTimeOffset _lastPersistedUtc;
        /// <summary>
        /// Latest system time accepted as not rolled back; the baseline for the rollback test in
        /// UtcNow.
        /// </summary>
        private DateTimeOffset _lastObservedSystemUtc;

        private TrustedClock()
        {
        }

        /// <summary>
        /// Once set, the flag stays true until the next Activate or ActivateAsync recomputes it.
        /// </summary>
        public bool RollbackDetected
        {
            get
            {
                lock (_sync)
                {
                    return _rollbackDetected;
                }
            }
        }

        private bool _initialized;
        private bool _rollbackDetected;

        /// <summary>
        /// Before activation this returns plain system time. Example: the anchor is 10:00 and 5
        /// minutes have elapsed, giving 10:05. If the system reads 10:07, the anchor jumps to
        /// 10:07. If the system later reads 09:50 while the last observation was 10:07, then 09:52
        /// is before 10:07, so the flag is set and the stopwatch-based value is returned.
        /// </summary>
        public DateTimeOffset UtcNow
        {
            get
            {
                lock (_sync)
                {
                    if (!_initialized)
                    {
                        return DateTimeOffset.UtcNow;
                    }

                    var tClock = _anchorUtc + _stopwatch.Elapsed;
                    var tNow = DateTimeOffset.UtcNow;
                    // Within tolerance the system reading is accepted. On rollback
                    // _lastObservedSystemUtc is left unchanged, so later readings are still
                    // compared against the higher value.
                    if (tNow + RollbackTolerance >= _lastObservedSystemUtc)
                    {
                        _lastObservedSystemUtc = tNow;
                        // The anchor only moves forward, so the returned value never drops below
                        // the previous stopwatch-based reading.
                        if (tNow > tClock)
                        {
                            _anchorUtc = tNow;
                            _stopwatch.Restart();
                            tClock = tNow;
                        }
                    }
                    else
                    {
                        _rollbackDetected = true;
                    }

                    // Runs while the lock is held, so saving and the reading it saves cannot
                    // interleave with other threads.
                    PersistIfDue(tClock);
                    return tClock;
                }
            }
        }

        /// <summary>
        /// Same start-time selection as Activate, then tries to move the clock forward from the
        /// network. Network errors are only logged, and activation stays in effect.
        /// </summary>
        public async Task ActivateAsync(LicensePayload payload, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(payload, ResourceStrings.pw());

            var systemNow = DateTimeOffset.UtcNow;
            // Runs outside the lock because it reads files and the registry.
            var state = LoadState(payload.LicenseId);
            DateTimeOffset tPrevious;
            lock (_sync)
            {
                // If the clock is already running, its current reading becomes a lower bound, so
                // reactivating cannot move time back.
                tPrevious = _initialized
                    ? _anchorUtc + _stopwatch.Elapsed
                    : systemNow;
            }

            // tStart becomes the maximum of the system time, the previous reading, the issuance
            // time and the saved trusted time. For example, system 09:00, issued 09:30 and saved
            // 10:00 give 10:00.
            var tStart = systemNow;
            if (tPrevious > tStart)
            {
                tStart = tPrevious;
            }

            // Issuance immunity: a backdated system clock must never clamp a license
            // that carries a later issuance date. Fail closed on rollback only,
            // relative to the issuance and the persisted anchor.
            if (payload.IssuedUtc > tStart)
            {
                tStart = payload.IssuedUtc;
            }

            if (state != null && state.LastTrustedUtc > tStart)
            {
                tStart = state.LastTrustedUtc;
            }

            lock (_sync)
            {
                _licenseId = payload.LicenseId ?? string.Empty;
                _anchorUtc = tStart;
                _lastObservedSystemUtc = systemNow;
                // MinValue makes any later PersistIfDue write; Persist just below overwrites it
                // when a license id is present.
                _lastPersistedUtc = DateTimeOffset.MinValue;
                // The issuance date does not affect the flag; only the previous reading and the
                // saved trusted time do, each with the two-minute tolerance.
                _rollbackDetected = systemNow + RollbackTolerance < tPrevious
                    || (state != null && systemNow + RollbackTolerance < state.LastTrustedUtc);
                _initialized = true;
                _stopwatch.Restart();
                Persist(tStart);
            }

            try
            {
                var tNetworkNow = await FetchNetworkDateAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (tNetworkNow.HasValue)
                {
                    ApplyNetworkTime(tNetworkNow.Value, ResourceStrings.aHk());
                }
            }
            catch (Exception e)
            {
                AppLog.Warn(ResourceStrings.pX(), ResourceStrings.aHL(), e.Message);
            }

            // Checked after the network step; ApplyNetworkTime never clears the flag, so a
            // rollback detected during activation is always logged.
            if (RollbackDetected)
            {
                AppLog.Warn(ResourceStrings.pX(), ResourceStrings.aHl());
            }
        }

        /// <summary>
        /// Synchronous form of ActivateAsync without the network correction.
        /// </summary>
        public void Activate(LicensePayload payload)
        {
            ArgumentNullException.ThrowIfNull(payload, ResourceStrings.pw());

            var systemNow = DateTimeOffset.UtcNow;
            var state = LoadState(payload.LicenseId);
            DateTimeOffset previous;
            lock (_sync)
            {
                previous = _initialized
                    ? _anchorUtc + _stopwatch.Elapsed
                    : systemNow;
            }

            var start = systemNow;
            if (previous > start)
            {
                start = previous;
            }

            // Issuance immunity: never clamp below the license's own issuance or a
            // previously trusted anchor. Fail closed only on rollback relative to
            // the latest observation or anchor.
            if (payload.IssuedUtc > start)
            {
                start = payload.IssuedUtc;
            }

            if (state != null && state.LastTrustedUtc > start)
            {
                start = state.LastTrustedUtc;
            }

            lock (_sync)
            {
                _licenseId = payload.LicenseId ?? string.Empty;
                _anchorUtc = start;
                _lastObservedSystemUtc = systemNow;
                _lastPersistedUtc = DateTimeOffset.MinValue;
                _rollbackDetected = systemNow + RollbackTolerance < previous || (state != null && systemNow + RollbackTolerance < state.LastTrustedUtc);
                _initialized = true;
                _stopwatch.Restart();
                Persist(start);
            }
        }

        /// <summary>
        /// Writes the current reading regardless of PersistInterval; does nothing before
        /// activation.
        /// </summary>
        public void SaveTrustedTime()
        {
            lock (_sync)
            {
                if (_initialized)
                {
                    Persist(_anchorUtc + _stopwatch.Elapsed);
                }
            }
        }

        /// <summary>
        /// Forward-only correction: a network time at or before the current reading is ignored.
        /// Otherwise it becomes the new anchor, and the current system time becomes the rollback
        /// baseline.
        /// </summary>
        private void ApplyNetworkTime(DateTimeOffset networkUtc, string source)
        {
            lock (_sync)
            {
                if (!_initialized)
                {
                    return;
                }

                var current = _anchorUtc + _stopwatch.Elapsed;
                if (networkUtc <= current)
                {
                    return;
                }

                _anchorUtc = networkUtc;
                _lastObservedSystemUtc = DateTimeOffset.UtcNow;
                _stopwatch.Restart();
                Persist(networkUtc);
                AppLog.Info(ResourceStrings.pX(), ResourceStrings.px(), source);
            }
        }

        /// <summary>
        /// Returns null when the configured feed URL is not an absolute HTTPS URI, or when the
        /// response has no Date header. A non-success status throws, and ActivateAsync catches it.
        /// </summary>
        private async Task<DateTimeOffset?> FetchNetworkDateAsync(CancellationToken cancellationToken)
        {
            var settings = UpdateSettingsStore.Load();
            if (!Uri.TryCreate(settings.ReleaseFeedUrl, UriKind.Absolute, out var feedUri) || feedUri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout is clamped to 5–20 seconds, so a setting of 0 gives 5 and 60 gives 20.
            // It also ends early if the caller's token is cancelled.
            timeoutSource.CancelAfter(
                TimeSpan.FromSeconds(
                    Math.Clamp(settings.FeedTimeoutSeconds, 5, 20)));

            // The client-level timeout is disabled so the linked token alone limits the request.
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var request = new HttpRequestMessage(HttpMethod.Get, feedUri);
            // ResponseHeadersRead returns once headers arrive; the body is never read, only the
            // Date header is used.
            using var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutSource.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            return response.Headers.Date;
        }

        /// <summary>
        /// Example: last write at 10:00:00 and trusted 10:00:45 skips the write; 10:01:00 writes.
        /// </summary>
        private void PersistIfDue(DateTimeOffset trustedUtc)
        {
            if (trustedUtc - _lastPersistedUtc < PersistInterval)
            {
                return;
            }

            Persist(trustedUtc);
        }

        /// <summary>
        /// Does nothing without a license id. Each target is written to a temporary file and then
        /// moved over the real path. A failure at one file path or the registry does not stop the
        /// other targets. The registry value holds the same protected bytes in Base64.
        /// _lastPersistedUtc is updated once all targets have been attempted.
        /// </summary>
        private void Persist(DateTimeOffset trustedUtc)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_licenseId))
                {
                    return;
                }

                var state = new ClockState
                {
                    Version = StateVersion,
                    LicenseId = _licenseId,
                    LastTrustedUtc = trustedUtc,
                    LastObservedSystemUtc = _lastObservedSystemUtc == default ? DateTimeOffset.UtcNow : _lastObservedSystemUtc
                };
                var json = JsonSerializer.Serialize(state);
                var protectedBytes = Protect(Encoding.UTF8.GetBytes(json));

                foreach (var path in GetStatePaths())
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        var tempPath = path + ResourceStrings.OH();
                        File.WriteAllBytes(tempPath, protectedBytes);
                        File.Move(tempPath, path, overwrite: true);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    using var key = Registry.CurrentUser.CreateSubKey(
                        ResourceStrings.pY(),
                        writable: true);
                    key?.SetValue(
                        ResourceStrings.py(),
                        Convert.ToBase64String(protectedBytes),
                        RegistryValueKind.String);
                }
                catch
                {
                }

                _lastPersistedUtc = trustedUtc;
            }
            catch (Exception e)
            {
                AppLog.Warn(ResourceStrings.pX(), ResourceStrings.pZ(), e.Message);
            }
        }

        /// <summary>
        /// Gathers records from every state path and the registry, dropping unreadable ones, other
        /// versions and other license ids (exact ordinal match). Returns the one with the latest
        /// LastTrustedUtc, or null when none qualify.
        /// </summary>
        private ClockState? LoadState(string licenseId)
        {
            var candidates = GetStatePaths()
                .Select(ReadStateFile)
                .Where(state => state != null && state.Version == StateVersion && string.Equals(state.LicenseId, licenseId, StringComparison.Ordinal))
                .Cast<ClockState>()
                .ToList();

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(ResourceStrings.pY());
                if (key?.GetValue(ResourceStrings.py()) is string encoded && !string.IsNullOrWhiteSpace(encoded))
                {
                    // Invalid Base64, decryption failure or bad JSON throws here and is swallowed,
                    // leaving only the file candidates.
                    var registryState = DeserializeState(Convert.FromBase64String(encoded));
                    if (registryState != null && registryState.Version == StateVersion && string.Equals(registryState.LicenseId, licenseId, StringComparison.Ordinal))
                    {
                        candidates.Add(registryState);
                    }
                }
            }
            catch
            {
            }

            return candidates
                .OrderByDescending(state => state.LastTrustedUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns null for a missing file or any read, decrypt or parse failure.
        /// </summary>
        private ClockState? ReadStateFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                return DeserializeState(File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Throws on decryption or JSON errors; both callers catch. A JSON literal null yields
        /// null.
        /// </summary>
        private ClockState? DeserializeState(byte[] protectedBytes)
        {
            return JsonSerializer.Deserialize<ClockState>(Unprotect(protectedBytes));
        }

        /// <summary>
        /// One path lives under local application data and one sits beside the license file. When
        /// the license path has no directory, or both paths match case-insensitively, only one path
        /// is returned.
        /// </summary>
        private static string[] GetStatePaths()
        {
            var localPath = Path
                .Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ResourceStrings.Md(),
                    ResourceStrings.GP(),
                    ResourceStrings.pz());

            var licenseDirectory = Path.GetDirectoryName(ActivationService.Instance.GetLicenseFilePath());
            var licensePath = string.IsNullOrWhiteSpace(licenseDirectory)
                ? localPath
                : Path.Combine(licenseDirectory, ResourceStrings.pz());

            return new[]
                {
                    localPath,
                    licensePath
                }
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Ties protected data to the machine code. If the code changes, Unprotect fails on older
        /// records, so LoadState ignores them.
        /// </summary>
        private static byte[] DeriveEntropy()
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(
                Encoding.UTF8.GetBytes(ResourceStrings.QA() + ActivationService.Instance.CurrentMachineCode));
        }

        /// <summary>
        /// Local-machine scope lets any account on this machine decrypt the data, provided it
        /// supplies the same entropy. The output is copied into a managed array before LocalFree
        /// releases it.
        /// </summary>
        private static byte[] Protect(byte[] plainBytes)
        {
            using var plain = UnmanagedBuffer.FromBytes(plainBytes);
            using var entropy = UnmanagedBuffer.FromBytes(DeriveEntropy());
            NativeBlob output = default;
            try
            {
                var succeeded = CryptProtectData(
                    ref plain.Blob,
                    ResourceStrings.Qa(),
                    ref entropy.Blob,
                    nint.Zero,
                    nint.Zero,
                    CryptProtectUiForbidden | CryptProtectLocalMachine,
                    ref output);
                if (!succeeded)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                // These explicit Dispose calls run before the using declarations dispose again;
                // the second call does nothing because Dispose clears Data.
                plain.Dispose();
                entropy.Dispose();
                if (output.Data != nint.Zero)
                {
                    LocalFree(output.Data);
                }
            }
        }

        /// <summary>
        /// Reverses Protect; it fails, and throws Win32Exception, if the entropy differs from the
        /// value used when the data was protected.
        /// </summary>
        private static byte[] Unprotect(byte[] protectedBytes)
        {
            using var encrypted = UnmanagedBuffer.FromBytes(protectedBytes);
            using var entropy = UnmanagedBuffer.FromBytes(DeriveEntropy());
            NativeBlob output = default;
            try
            {
                var succeeded = CryptUnprotectData(
                    ref encrypted.Blob,
                    nint.Zero,
                    ref entropy.Blob,
                    nint.Zero,
                    nint.Zero,
                    CryptProtectUiForbidden,
                    ref output);
                if (!succeeded)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                encrypted.Dispose();
                entropy.Dispose();
                if (output.Data != nint.Zero)
                {
                    LocalFree(output.Data);
                }
            }
        }

        /// <summary>
        /// Copies a managed array into HGlobal memory and exposes it as a NativeBlob for the
        /// crypt32 calls; Dispose frees that memory.
        /// </summary>
        private sealed class UnmanagedBuffer : IDisposable
        {
            /// <summary>
            /// A field rather than a property because the P/Invoke calls pass it by ref.
            /// </summary>
            public NativeBlob Blob;

            private UnmanagedBuffer(byte[] bytes)
            {
                Blob.Size = bytes.Length;
                Blob.Data = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, Blob.Data, bytes.Length);
            }

            public static UnmanagedBuffer FromBytes(byte[] bytes)
            {
                return new UnmanagedBuffer(bytes);
            }

            /// <summary>
            /// Zeroing Data makes repeated Dispose calls no-ops.
            /// </summary>
            public void Dispose()
            {
                if (Blob.Data != nint.Zero)
                {
                    Marshal.FreeHGlobal(Blob.Data);
                    Blob.Data = nint.Zero;
                    Blob.Size = 0;
                }
            }
        }

        /// <summary>
        /// Serialized by System.Text.Json through its public properties; the private backing fields
        /// are not written directly.
        /// </summary>
        private sealed class ClockState
        {
            private int _version;
            private DateTimeOffset _lastTrustedUtc;

            public int Version
            {
                get => _version;
                set => _version = value;
            }
            private DateTimeOffset _lastObservedSystemUtc;

            public string LicenseId
            {
                get => _licenseId;
                set => _licenseId = value;
            }

            public DateTimeOffset LastTrustedUtc
            {
                get => _lastTrustedUtc;
                set => _lastTrustedUtc = value;
            }

            public DateTimeOffset LastObservedSystemUtc
            {
                get => _lastObservedSystemUtc;
                set => _lastObservedSystemUtc = value;
            }

            private string _licenseId = string.Empty;
        }
    }
}
