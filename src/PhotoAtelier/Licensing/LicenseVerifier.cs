/*
 * Checks a signed license envelope against an RSA public key and this device, returning its claims
 * or throwing InvalidDataException. Verify decodes both base64 fields, checks a PKCS#1 SHA-256
 * signature over the raw payload bytes, and only then deserializes those bytes into LicenseClaims
 * with web JSON defaults. The claims must match version, product and device and, when given, the
 * expected request id and action. Denied claims come back only when a request id was supplied;
 * paid and trial claims must then pass rules specific to their kind.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace PhotoAtelier.Licensing;
sealed class LicenseVerifier
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    string publicKey, deviceId;
    /// <summary>
    /// A trial's end must fall exactly this many seconds (seven days) after its start.
    /// </summary>
    internal const int TrialSeconds = 7 * 24 * 60 * 60;
    /// <summary>
    /// A trial permit may expire at most this many seconds (15 minutes) after it was issued.
    /// </summary>
    internal const int PermitSeconds = 15 * 60;
    public LicenseVerifier(string publicKey, string deviceId) { this.publicKey = publicKey; this.deviceId = deviceId; }
    public LicenseClaims Verify(SignedLicense envelope, string? requestId = null, string? action = null)
    {
        if (envelope.Payload == null || envelope.Signature == null || envelope.Payload.Length > 24_000 || envelope.Signature.Length > 2_048)
            throw new InvalidDataException("Некорректное подтверждение лицензии.");
        var data = Convert.FromBase64String(envelope.Payload);
        var sig = Convert.FromBase64String(envelope.Signature);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Не удалось проверить подпись лицензии.");
        var c = JsonSerializer.Deserialize<LicenseClaims>(data, Json) ?? throw new InvalidDataException("Пустое подтверждение лицензии.");
        bool identityMatches = c.Version == 1 && c.Product == "framekit" && c.DeviceId == deviceId && !string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(c.RequestId) && c.IssuedAt > 0 && c.IssuedAt <= 253402300799L &&
            (requestId == null || c.RequestId == requestId) && (action == null || c.Action == action);
        if (!identityMatches) throw new InvalidDataException("Подтверждение лицензии не соответствует этому запросу или ПК.");
        if (c.Kind == "denied")
        {
            // A denial is returned only when it answers a specific request id; without one it is
            // rejected.
            if (requestId == null) throw new InvalidDataException("Недействительная лицензия."); return c;
        }
        if (string.IsNullOrWhiteSpace(c.LicenseId) || c.LicenseId.Length > 128) throw new InvalidDataException("Не указан идентификатор лицензии.");
        bool timesOk = c.Kind switch
        {
            "paid" => c.Action == "activate" && c.ExpiresAt == null,
            "trial" => (c.Action == "trial/start" || c.Action == "trial/validate") && c.TrialStartedAt is > 0 and var ts && c.TrialEndsAt is > 0 and var te && te > ts && te <= 253402300799L && te - ts == TrialSeconds && c.IssuedAt >= ts && c.ExpiresAt is > 0 and var e && e > c.IssuedAt && e <= te && e - c.IssuedAt <= PermitSeconds,
            _ => false
        };
        if (!timesOk) throw new InvalidDataException(c.Kind == "paid" ? "Некорректная бессрочная лицензия." : c.Kind == "trial" ? "Некорректный срок пробного периода." : "Неизвестный тип лицензии.");
        return c;
    }
}
