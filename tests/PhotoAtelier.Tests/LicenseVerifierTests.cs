using System.Security.Cryptography;
using System.Text.Json;
using PhotoAtelier.Licensing;
using Xunit;

namespace PhotoAtelier.Tests;

public class LicenseVerifierTests
{
    private const string Device = "device-1";
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static LicenseVerifier Verifier() => new(Key.ExportSubjectPublicKeyInfoPem(), Device);

    private static LicenseClaims Paid() => new(1, "framekit", "paid", Device, "req-1", "activate", "lic-1", Now);

    private static LicenseClaims Trial() => new(1, "framekit", "trial", Device, "req-1", "trial/start", "lic-2", Now,
        ExpiresAt: Now + LicenseVerifier.PermitSeconds, TrialStartedAt: Now, TrialEndsAt: Now + LicenseVerifier.TrialSeconds);

    private static SignedLicense Sign(LicenseClaims claims, RSA? key = null)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(claims, LicenseVerifier.Json);
        byte[] signature = (key ?? Key).SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new SignedLicense(Convert.ToBase64String(data), Convert.ToBase64String(signature));
    }

    [Fact]
    public void AcceptsPaidLicenceForThisDevice()
    {
        LicenseClaims claims = Verifier().Verify(Sign(Paid()), "req-1", "activate");

        Assert.Equal(Paid(), claims);
    }

    [Theory]
    [InlineData("oversized payload", "Некорректное подтверждение")]
    [InlineData("signature mismatch", "Не удалось проверить подпись")]
    [InlineData("another device", "не соответствует")]
    [InlineData("denied without request id", "Недействительная лицензия")]
    [InlineData("paid with expiry", "Некорректная бессрочная")]
    [InlineData("trial period not 7 days", "Некорректный срок пробного")]
    [InlineData("unknown kind", "Неизвестный тип")]
    public void RefusesBadLicence(string refusal, string message)
    {
        SignedLicense envelope = Sign(Paid());
        string? requestId = "req-1";
        string? action = "activate";
        switch (refusal)
        {
            case "oversized payload": envelope = envelope with { Payload = new string('A', 24_004) }; break;
            case "signature mismatch": envelope = Sign(Paid(), RSA.Create(2048)); break;
            case "another device": envelope = Sign(Paid() with { DeviceId = "device-2" }); break;
            case "denied without request id": envelope = Sign(Paid() with { Kind = "denied" }); requestId = null; action = null; break;
            case "paid with expiry": envelope = Sign(Paid() with { ExpiresAt = Now + 60 }); break;
            case "trial period not 7 days": envelope = Sign(Trial() with { TrialEndsAt = Now + LicenseVerifier.TrialSeconds - 3600 }); action = "trial/start"; break;
            case "unknown kind": envelope = Sign(Paid() with { Kind = "lifetime" }); break;
        }

        InvalidDataException error = Assert.Throws<InvalidDataException>(() => Verifier().Verify(envelope, requestId, action));
        Assert.Contains(message, error.Message);
    }
}
