/*
 * Decides whether the app may be used, from a signed license saved on disk and, for trials, from
 * short-lived permits that a license server must keep renewing. The saved file and every server
 * reply go through a verifier built from an embedded public key and a device ID derived from the
 * machine and user names. Accepted replies are written back to disk. Startup, activation, trial
 * start and refresh each hold a one-slot semaphore, so they never overlap while they change the
 * shared trial and permit timing state. Status changes raise Changed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace PhotoAtelier.Licensing;
sealed class LicenseService : IDisposable
{
    const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAuz6yULwCE3G9lJKB1oax
        aje9X1i8TnyQ6bU9hGKSwACQYhGEvKnPEBW5nxlSnTJew0j22Z71/oDBHV5Qkuwl
        pdNK7Oce0yc/w76fpG/u1ZoUIbA9gYp4rAxVrzvaNtLgCXg3U8iXhdT+jidm/pSC
        BFJEbhQ7Vd1hLG+nIMLuyjY4BIszLdcQLc6+k9bkUAvMacMJ7ycI4AC8ztOW2uou
        Lh0mq6OwlrCCcG89Q4PUJEit5MnOgoKRthKn7UYAEjKM1Zw5c4vTW9tQ/EydAdCJ
        CjFUdGQHuGNA1LxChGOoRWwvZMP2cC4XbBN2QsOqs2EFUnP9TxamMkvKVNtCXWhy
        DQIDAQAB
        -----END PUBLIC KEY-----
        """;
    /// <summary>
    /// A renewal starts once the permit has 120 seconds or less left, and attempts are spaced at
    /// least 30 seconds apart.
    /// </summary>
    const int RenewSeconds = 120, RetrySeconds = 30;
    readonly string licensePath, serverAddress, deviceId;
    readonly LicenseVerifier verifier;
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// The status is volatile so that reads through Status see the latest value without taking the
    /// gate.
    /// </summary>
    volatile LicenseStatus status = new(false, false, false, "Активировать", "Лицензия не активирована: введите ключ или начните пробный период.");
    volatile bool disposed;
    LicenseClaims? trial;
    /// <summary>
    /// Both values are Unix seconds. permitEnds is when the current trial permit lapses, and 0
    /// means no permit. nextAttempt is the earliest time a refresh may contact the server again.
    /// </summary>
    long permitEnds, nextAttempt;
    string lastFailure = "сервер лицензий не продлил разрешение.";
    public event Action? Changed;
    public LicenseService(string licensePath, string serverAddress)
    {
        this.licensePath = licensePath;
        this.serverAddress = serverAddress.Trim().TrimEnd('/');
        // The ID is the upper-case hex SHA-256 of a fixed prefix, the machine name and the user
        // name joined by newlines. It stays the same for one user on one machine and is sent with
        // every request.
        deviceId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("framekit\n" + Environment.MachineName + "\n" + Environment.UserName)));
        verifier = new LicenseVerifier(PublicKey, deviceId);
    }
    public static LicenseService CreateDefault() =>
        new(AppDirectories.DataPath("license.dat"), Environment.GetEnvironmentVariable("PHOTOATELIER_LICENSE_SERVER") ?? DesktopSettings.LoadServerAddress());
    public LicenseStatus Status => status;
    public DateTimeOffset? TrialEndsAt => trial?.TrialEndsAt is long end ? DateTimeOffset.FromUnixTimeSeconds(end) : null;
    public async Task InitializeAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (!File.Exists(licensePath)) return;
            LicenseClaims claims;
            try
            {
                var saved = JsonSerializer.Deserialize<SignedLicense>(File.ReadAllText(licensePath), LicenseVerifier.Json) ?? throw new InvalidDataException("Файл лицензии пуст.");
                claims = verifier.Verify(saved);
            }
            catch (Exception ex) when (IsBadLicense(ex) || ex is IOException or UnauthorizedAccessException)
            {
                SetStatus(Unusable("Сохранённая лицензия не прошла проверку: " + ex.Message));
                return;
            }
            // A paid license is accepted from disk alone, but a trial must still be confirmed by
            // the server.
            if (claims.Kind == "paid")
            {
                Accept(claims, null);
                return;
            }
            trial = claims;
            // A saved trial brings no permit of its own, so use waits for the server's answer.
            permitEnds = 0;
            if (TrialOver()) return;
            SetStatus(Unusable("Проверка пробного периода на сервере лицензий…"));
            await ValidateTrialAsync();
        }
        finally
        {
            gate.Release();
        }
    }
    public async Task ActivateAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Введите ключ лицензии.");
        await RunRequestAsync("activate", key.Trim());
    }
    public Task StartTrialAsync() => RunRequestAsync("trial/start", null);
    public async Task RefreshIfNeededAsync()
    {
        // WaitAsync(0) skips the call entirely when another operation holds the gate, so frequent
        // calls never queue up.
        if (disposed || !await gate.WaitAsync(0)) return;
        try
        {
            if (trial == null || TrialOver()) return;
            long now = Now();
            // When the permit lapses, use is blocked at once and the last transient failure
            // becomes the reason.
            if (permitEnds > 0 && now >= permitEnds)
            {
                permitEnds = 0;
                SetStatus(Unusable("Разрешение пробного периода истекло: " + lastFailure));
            }
            // Example: with permitEnds at 1000, nothing happens before 880. At 880 a request is
            // sent and nextAttempt becomes 910, so a failed renewal is retried at 910, then 940,
            // and so on.
            if (now < permitEnds - RenewSeconds || now < nextAttempt) return;
            nextAttempt = now + RetrySeconds;
            await ValidateTrialAsync();
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Clearing both timers makes the next refresh contact the server immediately. This method does
    /// not take the gate.
    /// </summary>
    public void InvalidateTrialSession()
    {
        if (trial == null) return;
        permitEnds = 0;
        nextAttempt = 0;
        SetStatus(Unusable("Повторная проверка пробного периода на сервере лицензий…"));
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Handlers are dropped and SetStatus checks the disposed flag, so Changed never fires
        // after disposal.
        Changed = null;
        http.Dispose();
    }
    async Task RunRequestAsync(string action, string? key)
    {
        await gate.WaitAsync();
        try
        {
            var (error, _) = await RequestAsync(action, key);
            if (error == null) return;
            // A failed activation or trial start never downgrades a usable status. The error is
            // thrown to the caller instead.
            if (status.CanUse) throw new InvalidOperationException(error + " Действующая лицензия сохранена.");
            SetStatus(Unusable(error));
        }
        finally
        {
            gate.Release();
        }
    }
    async Task ValidateTrialAsync()
    {
        var (error, transient) = await RequestAsync("trial/validate", null);
        if (error == null) return;
        // Transient failures (no connection, or HTTP 5xx) are tolerated while the permit is still
        // valid. The message is kept for when the permit lapses.
        if (transient && permitEnds > Now())
        {
            lastFailure = error;
            return;
        }
        // A definite refusal discards the trial. A transient failure keeps the trial so that later
        // refreshes can retry.
        if (!transient) trial = null;
        permitEnds = 0;
        SetStatus(Unusable(error));
    }
    async Task<(string? Error, bool Transient)> RequestAsync(string action, string? key)
    {
        // Only absolute http or https addresses are used. A missing or malformed address is a
        // permanent error that names both configuration sources.
        if (!Uri.TryCreate(serverAddress + "/" + action, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
            return ("Адрес сервера лицензий не задан или неверен (" + DesktopSettings.FileName + ", PHOTOATELIER_LICENSE_SERVER).", false);
        // A fresh request ID is sent and then passed, together with the action, to Verify along
        // with the reply.
        var requestId = Guid.NewGuid().ToString("N");
        var request = JsonSerializer.Serialize(new LicenseRequest(1, "framekit", deviceId, requestId, key), LicenseVerifier.Json);
        int code;
        string body;
        try
        {
            using var content = new StringContent(request, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content);
            code = (int)response.StatusCode;
            body = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ObjectDisposedException)
        {
            return ($"Нет связи с сервером лицензий {serverAddress}: {ex.Message}", true);
        }
        if (code < 200 || code > 299)
        {
            var reason = body.Trim();
            // The trimmed body of the reply becomes the reason. Only 5xx codes count as transient,
            // so 503 is retried later while 403 is final.
            return ($"Сервер лицензий отказал (HTTP {code})" + (reason.Length > 0 ? ": " + reason : "."), code >= 500);
        }
        SignedLicense envelope;
        LicenseClaims claims;
        try
        {
            envelope = JsonSerializer.Deserialize<SignedLicense>(body, LicenseVerifier.Json) ?? throw new InvalidDataException("Пустой ответ.");
            claims = verifier.Verify(envelope, requestId, action);
        }
        catch (Exception ex) when (IsBadLicense(ex))
        {
            return ("Ответ сервера лицензий не прошёл проверку: " + ex.Message, false);
        }
        if (claims.Kind == "denied") return ("Сервер лицензий отказал: " + (string.IsNullOrWhiteSpace(claims.Reason) ? "причина не указана." : claims.Reason), false);
        string? saveError = null;
        try
        {
            // The signed envelope itself is saved, not the claims, so the next start can verify it
            // again. A failed write only adds a note to the status.
            File.WriteAllText(licensePath, JsonSerializer.Serialize(envelope, LicenseVerifier.Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            saveError = ex.Message;
        }
        Accept(claims, saveError);
        return (null, false);
    }
    void Accept(LicenseClaims claims, string? saveError)
    {
        var note = saveError == null ? "" : " Не удалось сохранить лицензию: " + saveError;
        if (claims.Kind == "paid")
        {
            trial = null;
            permitEnds = 0;
            SetStatus(new(true, true, false, "Лицензия активна", $"Бессрочная лицензия {claims.LicenseId}." + note));
            return;
        }
        trial = claims;
        // Without ExpiresAt, permitEnds is 0, and refreshes then contact the server every 30
        // seconds.
        permitEnds = claims.ExpiresAt ?? 0;
        SetStatus(new(true, false, true, "Пробный период", $"Пробный период до {Local(claims.TrialEndsAt ?? 0)}." + note));
    }
    bool TrialOver()
    {
        // A trial with no end time never counts as over. Once a trial is over it is forgotten,
        // which also stops refreshes.
        if (trial?.TrialEndsAt is not long end || Now() < end) return false;
        trial = null;
        permitEnds = 0;
        SetStatus(Unusable($"Пробный период закончился {Local(end)}. Активируйте ключ лицензии."));
        return true;
    }
    LicenseStatus Unusable(string detail) => new(false, false, trial != null, "Активировать", detail);
    void SetStatus(LicenseStatus value)
    {
        if (value == status) return;
        status = value;
        if (!disposed) Changed?.Invoke();
    }
    static bool IsBadLicense(Exception ex) => ex is InvalidDataException or FormatException or JsonException or CryptographicException;
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Local(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}
