/*
 * Holds one license check result: licensed flag, tier, optional UTC expiry and key.
 */
namespace IxdeRix.Licensing;

public sealed class LicenseStatus
{
    public bool Licensed { get; init; }
    public string Tier { get; init; } = "";
    public DateTime? ExpiresUtc { get; init; }
    public string Key { get; init; } = "";
    /// <summary>
    /// Case-sensitive: only the exact tier "perm" counts as permanent.
    /// </summary>
    public bool IsPermanent => Tier == "perm";
}
