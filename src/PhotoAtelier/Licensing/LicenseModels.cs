/*
 * Immutable records carry licensing data: a device's request, the claims decoded from a signed
 * payload, a status summary for display, and the base64 payload-and-signature envelope.
 */
namespace PhotoAtelier.Licensing;

sealed record LicenseRequest(int Version, string Product, string DeviceId, string RequestId, string? LicenseKey = null);
sealed record LicenseClaims(
    int Version, string Product, string Kind, string DeviceId, string RequestId, string Action,
    string LicenseId, long IssuedAt, long? ExpiresAt = null, long? TrialStartedAt = null,
    long? TrialEndsAt = null, string? Reason = null);
sealed record LicenseStatus(bool CanUse, bool IsPaid, bool HasTrial, string Title, string Detail);
sealed record SignedLicense(string Payload, string Signature);
