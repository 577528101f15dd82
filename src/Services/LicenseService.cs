/*
 * Decides whether the app runs as Free or Pro and enforces the Free deletion quota, keeping both
 * in a JSON file under the user's local application data folder. Every read goes through LoadData
 * and ToState, and ToState derives the plan from the stored signed token through
 * LicenseTokenValidator, not from the stored plan text. Activation and refresh call the license
 * server through LicenseApiClient, check the returned token locally, and only then save it. A
 * static lock serializes file reads and writes across all instances, a per-instance semaphore
 * allows one refresh at a time, and the lock is released around network calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaDuplicateFinder.Models;

namespace MediaDuplicateFinder.Services;

public sealed class LicenseService
{
    /// <summary>
    /// Free users may delete at most this many files in total. The stored counter is clamped to
    /// this value on every load, update and state build.
    /// </summary>
    public const int FreeDeletionLimit = 50;
    public const string DevelopmentProKey = "MDF-PRO-LOCAL-TEST";

    /// <summary>
    /// Static, so every LicenseService in the process shares it. Each load-modify-save of
    /// license.json runs inside it so concurrent callers do not lose each other's updates. It is
    /// never held across an await.
    /// </summary>
    private static readonly object _sync = new();
    /// <summary>
    /// Allows one RefreshIfNeededAsync at a time per instance, so two refreshes cannot send the
    /// same token at once.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Indented output for the file. The same options are used when reading it back.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };
    private readonly LicenseApiClient _apiClient;
    private readonly LicenseTokenValidator _tokenValidator;
    /// <summary>
    /// Shared with the validator, so the identifier sent at activation is the same one the
    /// validator later checks.
    /// </summary>
    private readonly DeviceIdService _deviceIdService = new();

    public string LicensePath { get; }

    public string ActivationServerUrl => _apiClient.BaseUrl;

    /// <summary>
    /// Creates the config folder here so the first SaveData has somewhere to write. Only the path
    /// is set; nothing is read yet.
    /// </summary>
    public LicenseService()
    {
        _apiClient = new LicenseApiClient();
        _tokenValidator = new LicenseTokenValidator(_deviceIdService);

        var configDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaDuplicateFinder");
        Directory.CreateDirectory(configDirectory);

        LicensePath = Path.Combine(configDirectory, "license.json");
    }

    /// <summary>
    /// Reads the file fresh on every call, so the result also reflects writes made by other
    /// instances.
    /// </summary>
    public LicenseState GetState()
    {
        lock (_sync)
        {
            var data = LoadData();
            return ToState(data);
        }
    }

    /// <summary>
    /// Negative counts are treated as zero, and Pro is always allowed. For Free, the request is
    /// allowed when it fits in what remains. With 10 remaining, a request for 4 is allowed and the
    /// message reports 6 left. A request for 12 is refused with a message to shrink the selection
    /// or activate Pro. With 0 remaining, the message says the limit is used up.
    /// </summary>
    public DeletionLicenseCheck CheckDeletion(int requestedCount)
    {
        var requested = Math.Max(0, requestedCount);
        var state = GetState();
        if (state.IsPro)
        {
            return new DeletionLicenseCheck
            {
                IsAllowed = true,
                RequestedCount = requested,
                RemainingCount = int.MaxValue,
                Message = "Pro: удаление без ограничений."
            };
        }

        var remaining = state.RemainingFreeDeletions;
        var allowed = requested <= remaining;

        return new DeletionLicenseCheck
        {
            IsAllowed = allowed,
            RequestedCount = requested,
            RemainingCount = remaining,
            Message = allowed
                ? $"В Free останется удалений: {Math.Max(0, remaining - requested):N0}."
                : remaining <= 0
                    ? "Бесплатный лимит удаления исчерпан. Активируй Pro, чтобы продолжить удаление."
                    : $"Выбрано файлов: {requested:N0}, а в Free осталось удалений: {remaining:N0}. Сократи выбор или активируй Pro."
        };
    }

    /// <summary>
    /// Zero or negative counts change nothing, and Pro users do not use up the quota.
    /// </summary>
    public LicenseState RecordSuccessfulDeletion(int deletedCount)
    {
        if (deletedCount <= 0)
        {
            return GetState();
        }

        lock (_sync)
        {
            var data = LoadData();
            if (ToState(data).IsPro)
            {
                return ToState(data);
            }

            // The counter can never pass the limit: 48 used plus 5 deleted stores 50, not 53.
            data.DeletedFileCount = Math.Clamp(data.DeletedFileCount + deletedCount, 0, FreeDeletionLimit);
            SaveData(data);
            return ToState(data);
        }
    }

    /// <summary>
    /// Nothing is saved unless the server succeeds and its token passes the same local validation
    /// that ToState applies. On any failure, the returned state is the unchanged current one.
    /// </summary>
    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var value = (licenseKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "Введи лицензионный ключ.",
                State = GetState()
            };
        }

        // The server binds the token to this identifier. Device-bound tokens are later rejected
        // locally if it differs.
        var deviceId = _deviceIdService.GetDeviceId();
        var serverResponse = await _apiClient.ActivateAsync(value, deviceId, cancellationToken);
        if (!serverResponse.Success || string.IsNullOrWhiteSpace(serverResponse.Token))
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = serverResponse.Message,
                State = GetState()
            };
        }

        var tokenValidation = _tokenValidator.Validate(serverResponse.Token);
        // Stops a token that would read as Free right away (wrong device, expired, bad signature)
        // from being stored as a successful activation.
        if (!tokenValidation.Success || tokenValidation.Payload is null || !tokenValidation.IsUsable)
        {
            AppLogger.Error("License Server вернул токен, который клиент отклонил: " + (tokenValidation.Error ?? tokenValidation.LifecycleStatus.ToString()), null);
            return new LicenseActivationResult
            {
                Success = false,
                Message = "Сервер вернул лицензию, которая не прошла локальную проверку. Активация отменена.",
                State = GetState()
            };
        }

        lock (_sync)
        {
            var data = LoadData();
            // The raw key is not kept; the signed token becomes the proof of Pro. Earlier
            // rejection state is cleared so ToState grants Pro at once.
            data.Plan = "Pro";
            data.LicenseKey = null;
            data.LicenseId = serverResponse.LicenseId ?? tokenValidation.Payload.LicenseId;
            // Prefers the token's signed issue time, and falls back to now when the token has
            // none.
            data.ActivatedUtc = tokenValidation.IssuedAtUtc ?? DateTime.UtcNow;
            data.LicenseToken = serverResponse.Token;
            data.ServerRejectedToken = false;
            data.ServerDecision = null;
            data.ServerDecisionReason = null;
            data.LastRefreshAttemptUtc = DateTime.UtcNow;
            data.LastSuccessfulRefreshUtc = DateTime.UtcNow;
            data.LastRefreshMessage = serverResponse.Message;
            SaveData(data);

            return new LicenseActivationResult
            {
                Success = true,
                Message = serverResponse.Message,
                State = ToState(data)
            };
        }
    }

    /// <summary>
    /// Contacts the server only for a non-permanent token that is past its refresh time, was
    /// previously suspended, or when force is set. A result with Attempted false means no request
    /// was made.
    /// </summary>
    public async Task<LicenseRefreshResult> RefreshIfNeededAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            string? token;
            bool previouslyRejected;
            LicenseServerDecision previousDecision;
            // The snapshot is taken under the lock and the lock is released before the await
            // below, because a lock cannot span an await.
            lock (_sync)
            {
                var data = LoadData();
                token = data.LicenseToken;
                previouslyRejected = data.ServerRejectedToken;
                previousDecision = ParseServerDecision(data.ServerDecision);
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                return NoRefresh("Сохранённой серверной лицензии нет.");
            }

            var current = _tokenValidator.Validate(token);
            // A stored token that no longer verifies is reported as a failure without contacting
            // the server.
            if (!current.Success || current.Payload is null)
            {
                return new LicenseRefreshResult { Attempted = false, Success = false, ServerReachable = false, Message = current.Error ?? "Локальный лицензионный токен недействителен.", State = GetState() };
            }

            if (current.LifecycleStatus == LicenseLifecycleStatus.Permanent)
            {
                return NoRefresh("Постоянная офлайн-лицензия не требует License Server.");
            }

            // A suspension can be lifted, so a suspended token is retried on every call even
            // without force. A token refused for any other reason is retried only when forced.
            var recoverable = previouslyRejected && previousDecision == LicenseServerDecision.Suspended;
            if (previouslyRejected && !recoverable && !force)
            {
                return NoRefresh("License Server ранее окончательно отклонил этот токен. Для повторной проверки используй окно активации.");
            }

            if (!force && !recoverable && !current.NeedsRefresh)
            {
                return NoRefresh("Онлайн-обновление лицензии пока не требуется.");
            }

            // The attempt time is saved before the network call, so it stays recorded even if the
            // call throws or is cancelled.
            lock (_sync)
            {
                var data = LoadData();
                data.LastRefreshAttemptUtc = DateTime.UtcNow;
                SaveData(data);
            }

            var response = await _apiClient.RefreshAsync(token, cancellationToken);
            if (!response.Success || string.IsNullOrWhiteSpace(response.Token))
            {
                // An authoritative failure is the server's final refusal. Other failures, such as
                // an unreachable server, only record the message and leave Pro in place.
                if (response.AuthoritativeFailure)
                {
                    lock (_sync)
                    {
                        var data = LoadData();
                        // Applied only if the stored token is still the one that was sent, so an
                        // activation that finished during the request is not downgraded.
                        if (string.Equals(data.LicenseToken, token, StringComparison.Ordinal))
                        {
                            var decision = DecisionFromErrorCode(response.ErrorCode);
                            // Suspended keeps the token so a later refresh can restore Pro. Any
                            // other decision, including an unrecognized error code, drops it.
                            if (decision != LicenseServerDecision.Suspended)
                            {
                                data.LicenseToken = null;
                            }

                            data.Plan = "Free";
                            data.ServerRejectedToken = true;
                            // An unrecognized error code is stored as null, but the token is still
                            // marked as rejected.
                            data.ServerDecision = decision == LicenseServerDecision.None ? null : decision.ToString();
                            data.ServerDecisionReason = response.StatusReason;
                            data.LastRefreshMessage = response.Message;
                            SaveData(data);
                        }
                    }
                }
                else
                {
                    lock (_sync)
                    {
                        var data = LoadData();
                        data.LastRefreshMessage = response.Message;
                        SaveData(data);
                    }
                }

                return new LicenseRefreshResult
                {
                    Attempted = true,
                    Success = false,
                    ServerReachable = response.ServerReachable,
                    AuthoritativeFailure = response.AuthoritativeFailure,
                    Message = response.Message,
                    State = GetState()
                };
            }

            // The refreshed token must pass the same checks as at activation. If it fails, the old
            // token stays stored.
            var refreshedValidation = _tokenValidator.Validate(response.Token);
            if (!refreshedValidation.Success || refreshedValidation.Payload is null || !refreshedValidation.IsUsable)
            {
                AppLogger.Error("Refresh License Server вернул токен, который клиент отклонил: " + (refreshedValidation.Error ?? refreshedValidation.LifecycleStatus.ToString()), null);
                return new LicenseRefreshResult
                {
                    Attempted = true,
                    Success = false,
                    ServerReachable = true,
                    Message = "License Server вернул обновлённый токен, который не прошёл локальную проверку.",
                    State = GetState()
                };
            }

            lock (_sync)
            {
                // Replaces the token and clears rejection state. ActivatedUtc and the deletion
                // counter are left unchanged.
                var data = LoadData();
                data.Plan = "Pro";
                data.LicenseId = response.LicenseId ?? refreshedValidation.Payload.LicenseId;
                data.LicenseToken = response.Token;
                data.ServerRejectedToken = false;
                data.ServerDecision = null;
                data.ServerDecisionReason = null;
                data.LastSuccessfulRefreshUtc = DateTime.UtcNow;
                data.LastRefreshMessage = response.Message;
                SaveData(data);
            }

            return new LicenseRefreshResult
            {
                Attempted = true,
                Success = true,
                ServerReachable = true,
                Message = response.Message,
                State = GetState()
            };
        }
        finally
        {
            // Released in finally so an exception or cancellation after WaitAsync does not block
            // later refreshes.
            _refreshGate.Release();
        }
    }

    public bool ResetDevelopmentState() => false;

    public bool IsDevelopmentBuild => false;

    /// <summary>
    /// Maps the server's error code to a decision. Any other value, including null, gives None.
    /// </summary>
    private static LicenseServerDecision DecisionFromErrorCode(string? errorCode) => errorCode switch
    {
        "LicenseSuspended" => LicenseServerDecision.Suspended,
        "LicenseRevoked" => LicenseServerDecision.Revoked,
        "LicenseRefunded" => LicenseServerDecision.Refunded,
        "ActivationReset" => LicenseServerDecision.ActivationReset,
        _ => LicenseServerDecision.None
    };

    /// <summary>
    /// Case-insensitive. Null or unknown text gives None.
    /// </summary>
    private static LicenseServerDecision ParseServerDecision(string? value) =>
        Enum.TryParse<LicenseServerDecision>(value, true, out var decision)
            ? decision
            : LicenseServerDecision.None;

    /// <summary>
    /// Success is true because skipping a refresh is not an error. The state is re-read so callers
    /// see current data.
    /// </summary>
    private LicenseRefreshResult NoRefresh(string message) => new()
    {
        Attempted = false,
        Success = true,
        ServerReachable = false,
        Message = message,
        State = GetState()
    };

    /// <summary>
    /// A missing file, an unreadable file or invalid JSON all give default data (Free, zero
    /// deletions). Errors are logged, not thrown, and a counter outside 0 to the limit is clamped.
    /// </summary>
    private LicenseStorageData LoadData()
    {
        try
        {
            if (!File.Exists(LicensePath))
            {
                return new LicenseStorageData();
            }

            var json = File.ReadAllText(LicensePath);
            var data = JsonSerializer.Deserialize<LicenseStorageData>(json, _jsonOptions) ?? new LicenseStorageData();
            data.DeletedFileCount = Math.Clamp(data.DeletedFileCount, 0, FreeDeletionLimit);
            return data;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Не удалось прочитать состояние лицензии.", ex);
            return new LicenseStorageData();
        }
    }

    private void SaveData(LicenseStorageData data)
    {
        try
        {
            var directory = Path.GetDirectoryName(LicensePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writes a temporary file and moves it over the target, so a crash mid-write leaves
            // the previous license.json intact. Failures are logged and swallowed, so callers
            // still return state built from the in-memory data even if nothing was saved.
            var tempPath = LicensePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(data, _jsonOptions));
            File.Move(tempPath, LicensePath, true);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Не удалось сохранить состояние лицензии.", ex);
        }
    }

    /// <summary>
    /// Pro requires a stored token that verifies, is usable (not expired) and was not rejected by
    /// the server; the stored Plan text is ignored. Token fields override stored ones when present.
    /// A token that fails validation leaves plan code and device counts empty or zero.
    /// </summary>
    private LicenseState ToState(LicenseStorageData data)
    {
        var hasPro = false;
        DateTime? activatedUtc = data.ActivatedUtc;
        var licenseId = data.LicenseId;
        DateTime? refreshAfterUtc = null;
        DateTime? graceUntilUtc = null;
        var lifecycleStatus = LicenseLifecycleStatus.None;
        var hasStoredSignedLicense = false;
        var planCode = string.Empty;
        var maxDevices = 0;
        var activeDevices = 0;

        if (!hasPro && !string.IsNullOrWhiteSpace(data.LicenseToken))
        {
            var tokenValidation = _tokenValidator.Validate(data.LicenseToken);
            if (tokenValidation.Success && tokenValidation.Payload is not null)
            {
                hasStoredSignedLicense = true;
                activatedUtc = tokenValidation.IssuedAtUtc ?? activatedUtc;
                licenseId = tokenValidation.Payload.LicenseId;
                refreshAfterUtc = tokenValidation.RefreshAfterUtc;
                graceUntilUtc = tokenValidation.GraceUntilUtc;
                lifecycleStatus = tokenValidation.LifecycleStatus;
                planCode = tokenValidation.Payload.Plan ?? string.Empty;
                maxDevices = Math.Max(0, tokenValidation.Payload.MaxDevices);
                activeDevices = Math.Max(0, tokenValidation.Payload.ActiveDevices);
                hasPro = tokenValidation.IsUsable && !data.ServerRejectedToken;
            }
        }

        // LicenseKey is always null here, so no key is exposed through the returned state.
        return new LicenseState
        {
            Plan = hasPro ? LicensePlan.Pro : LicensePlan.Free,
            FreeDeletionLimit = FreeDeletionLimit,
            DeletedFileCount = Math.Clamp(data.DeletedFileCount, 0, FreeDeletionLimit),
            LicenseKey = null,
            LicenseId = licenseId,
            ActivatedUtc = activatedUtc,
            RefreshAfterUtc = refreshAfterUtc,
            GraceUntilUtc = graceUntilUtc,
            LifecycleStatus = lifecycleStatus,
            HasStoredSignedLicense = hasStoredSignedLicense,
            ServerRejectedToken = data.ServerRejectedToken,
            ServerDecision = ParseServerDecision(data.ServerDecision),
            ServerDecisionReason = data.ServerDecisionReason,
            ProductPlanCode = planCode,
            MaxDevices = maxDevices,
            ActiveDevices = activeDevices
        };
    }

    /// <summary>
    /// On-disk shape of license.json. Property names become JSON keys with default naming.
    /// </summary>
    private sealed class LicenseStorageData
    {
        public string Plan { get; set; } = "Free";
        public int DeletedFileCount { get; set; }
        public string? LicenseKey { get; set; }
        public string? LicenseId { get; set; }
        public string? LicenseToken { get; set; }
        public DateTime? ActivatedUtc { get; set; }
        public bool ServerRejectedToken { get; set; }
        public string? ServerDecision { get; set; }
        public string? ServerDecisionReason { get; set; }
        public DateTime? LastRefreshAttemptUtc { get; set; }
        public DateTime? LastSuccessfulRefreshUtc { get; set; }
        public string? LastRefreshMessage { get; set; }
    }
}
