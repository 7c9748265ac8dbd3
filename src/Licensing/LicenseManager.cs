/*
 * Turns a licence key into a locally checkable licence. ActivateAsync trades the key online for a
 * token; its ECDSA signature, product and machine fingerprint are checked, and it is then sealed
 * with per-user DPAPI and cached both in the registry and in a ProgramData file. Evaluate rebuilds
 * Current from that cache on every call, so ActivateAsync and RevalidateAsync first save or clear
 * the cache and then call Evaluate. A key the server rejects is stored apart from the token, so
 * RevalidateAsync can still ask about it after the token is gone. Storage and network errors are
 * caught rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IxdeRix.Licensing;

/// <summary>
/// Online license verification for ScaleTranslate.
///
///   - A key is activated online: the server returns a signed token bound to this
///     machine's fingerprint, which is cached DPAPI-sealed in the registry and in a file.
///   - Offline, the cached token is verified locally against the embedded public key,
///     so a cached licence still only works on the machine it was bound to.
///   - RevalidateAsync refreshes the token. If the server answers 403/404/409 the cached
///     token is wiped and IsRevoked is set (and persisted).
///
/// POST [BaseUrl]/v1/license/activate
///   body: {product, key, fingerprint, computer_hostname}
///   200:  {token, tier, expiresAt}   409 (already bound) / 404 (unknown) / 403 (banned) / 503 (down)
/// POST [BaseUrl]/v1/license/refresh
///   body: {product, key, fingerprint}
///   200 → fresh token cached · 403/404/409 → cache wiped + IsRevoked=true · network error → unchanged
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Built on first use of the class; the constructor has already run LoadRevoked and Evaluate
    /// before any caller sees Instance.
    /// </summary>
    public static LicenseManager Instance { get; } = new();

    private const string Product = "ScaleTranslate";
    private const string BaseUrl = "https://api.license-server.example";

    /// <summary>
    /// A timeout on this shared client throws, and PostAsync turns that into status code 0 with a
    /// connection message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Offline-verification key — PUBLIC, safe to embed in the binary.
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjP2j0TkVPvDjcKIQTKFf5FztwXfS\n" +
        "+pVwWxC8NhROW6A5miwgW3jLhQgfLllSHBQLa3jklYGOgrJ0ZDGlCywKCQ==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Signed token body. The code compares P with Product and Fp with Fingerprint, takes K as the
    /// licence key, and reads Exp as Unix seconds, where null means no expiry date.
    /// </summary>
    private sealed class TokenPayload
    {
        [JsonPropertyName("k")]    public string K { get; set; } = "";
        [JsonPropertyName("p")]    public string P { get; set; } = "";
        [JsonPropertyName("fp")]   public string Fp { get; set; } = "";
        [JsonPropertyName("tier")] public string Tier { get; set; } = "";
        [JsonPropertyName("iat")]  public long Iat { get; set; }
        [JsonPropertyName("exp")]  public long? Exp { get; set; }
    }

    /// <summary>
    /// Server reply. On error statuses only Error is used, and if the body does not parse, every
    /// field stays null.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("token")]     public string? Token { get; set; }
        [JsonPropertyName("tier")]      public string? Tier { get; set; }
        [JsonPropertyName("expiresAt")] public long? ExpiresAt { get; set; }
        [JsonPropertyName("error")]     public string? Error { get; set; }
    }

    /// <summary>
    /// Replaced as a whole object on each Evaluate call, never changed in place.
    /// </summary>
    public LicenseStatus Current { get; private set; } = new();

    /// <summary>
    /// Key the server last rejected, or empty when there is none; IsRevoked is true exactly when
    /// this is non-empty after LoadRevoked or SetRevoked.
    /// </summary>
    private string _revokedKey = "";
    public bool IsRevoked { get; private set; }

    /// <summary>
    /// LoadRevoked runs first so that _revokedKey is ready before Evaluate and any later
    /// RevalidateAsync.
    /// </summary>
    private LicenseManager()
    {
        LoadRevoked();
        Evaluate();
    }

    public bool IsLicensed => Current.Licensed;

    /// <summary>
    /// Each check that fails yields an empty status: no token, a bad signature, the wrong product,
    /// or a fingerprint from another machine. Only a token that passes all of them is looked at for
    /// expiry.
    /// </summary>
    public LicenseStatus Evaluate()
    {
        var raw = LoadToken();
        // p! holds because VerifyToken only returns true after setting a non-null payload.
        if (raw is null || !VerifyToken(raw, out var p) || p!.P != Product)
        {
            Current = new LicenseStatus();
            return Current;
        }
        // Case-insensitive, because Fingerprint is uppercase hex while the signed value may differ
        // in case.
        if (!string.Equals(p.Fp, Fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            Current = new LicenseStatus();
            return Current;
        }

        // Example: Exp = 86400 gives 1970-01-02 00:00 UTC. A token without Exp skips the expiry
        // check below, whatever its tier.
        DateTime? exp = p.Exp is { } s ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : null;
        // Hard expiry enforced offline — only "perm" tokens never expire.
        if (p.Tier != "perm" && exp is { } e && DateTime.UtcNow > e)
        {
            // The key is kept even though the licence is not granted, so RevalidateAsync can still
            // take it from Current.Key and refresh the token.
            Current = new LicenseStatus { Licensed = false, Tier = "temp", Key = p.K, ExpiresUtc = exp };
            return Current;
        }
        Current = new LicenseStatus { Licensed = true, Tier = p.Tier, Key = p.K, ExpiresUtc = exp };
        return Current;
    }

    /// <summary>Activate a key: on success caches the server-issued token and returns (true, message).</summary>
    public async Task<(bool ok, string message)> ActivateAsync(string key, CancellationToken ct = default)
    {
        // Example: " abc-123 " becomes "ABC-123", which has 7 characters and passes the length
        // check; a null key becomes "" and is rejected.
        key = (key ?? "").Trim().ToUpperInvariant();
        if (key.Length < 6)
            return (false, "Indtast en gyldig licensnoegle.");

        // The status code is ignored here, since err is set for any non-2xx reply or exception.
        var (res, err, _) = await PostAsync("/v1/license/activate", new
        {
            product = Product,
            key,
            fingerprint = Fingerprint,
            computer_hostname = Environment.MachineName,
        }, ct);

        if (err is not null) return (false, err);
        if (res?.Token is null) return (false, "Uventet svar fra serveren.");
        // The server's token is checked the same way Evaluate will check it, so a token for
        // another product or machine is never cached.
        if (!VerifyToken(res.Token, out var p) || p!.P != Product ||
            !string.Equals(p.Fp, Fingerprint, StringComparison.OrdinalIgnoreCase))
            return (false, "Kunne ikke verificere licens-tokenet.");

        // Evaluate reads the token back from storage instead of using res.Token, so Current shows
        // only what was actually saved.
        SaveToken(res.Token);
        SetRevoked(false);
        Evaluate();
        return (true, p.Tier == "perm"
            ? "Licensen er aktiveret og permanent. Tak!"
            : "Licensen er aktiveret. Den laases permanent, naar betalingen er registreret.");
    }

    /// <summary>
    /// Silent re-validation. Returns false when the server actively rejected the licence
    /// (403/404/409); the cached token is then wiped and the key is remembered as revoked.
    /// </summary>
    public async Task<bool> RevalidateAsync(CancellationToken ct = default)
    {
        // Finds the key in this order: Current.Key, then any cached token that passes the
        // signature check, then the remembered revoked key. With none of these it returns true
        // without any network call.
        var key = Current.Key;
        if (string.IsNullOrEmpty(key))
        {
            var raw = LoadToken();
            if (raw != null && VerifyToken(raw, out var cp)) key = cp.K;
        }
        if (string.IsNullOrEmpty(key)) key = _revokedKey;
        if (string.IsNullOrEmpty(key)) return true;

        var (res, err, code) = await PostAsync("/v1/license/refresh", new
        {
            product = Product,
            key,
            fingerprint = Fingerprint,
        }, ct);
        // Only these three codes revoke. A 503, any other error, or code 0 from a network failure
        // falls through and returns true with the cache left as it was.
        if (code == 403 || code == 409 || code == 404)
        {
            ClearToken();
            SetRevoked(true, key);
            Evaluate();
            return false;
        }
        // A 2xx reply whose token fails verification is ignored, and the token already in the
        // cache stays.
        if (code >= 200 && code < 300 && res?.Token != null &&
            VerifyToken(res.Token, out var p) && p!.P == Product &&
            string.Equals(p.Fp, Fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            SaveToken(res.Token);
            SetRevoked(false);
            Evaluate();
        }
        return true;
    }

    /// <summary>
    /// Returns (parsed, null, code) for 2xx replies and (null, message, code) otherwise. Any
    /// exception, including a timeout or a cancelled ct, gives (null, connection message, 0).
    /// </summary>
    private async Task<(TokenResponse? res, string? err, int code)> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var res = await Http.PostAsync(BaseUrl + path, content, ct).ConfigureAwait(false);
            string raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            int code = (int)res.StatusCode;
            TokenResponse? parsed = null;
            try { parsed = JsonSerializer.Deserialize<TokenResponse>(raw); }
            catch { /* empty/non-JSON body */ }
            if (res.IsSuccessStatusCode) return (parsed, null, code);
            // Error text sent by the server takes priority over the built-in message for that
            // status.
            string err = parsed?.Error ?? res.StatusCode switch
            {
                HttpStatusCode.NotFound            => "Ukendt licensnoegle.",
                HttpStatusCode.Conflict            => "Licensen er allerede aktiveret paa en anden maskine.",
                HttpStatusCode.Forbidden           => "Licensen er spaerret.",
                HttpStatusCode.ServiceUnavailable  => "Licens-systemet er midlertidigt utilgaengeligt.",
                _                                  => $"Serverfejl ({code}).",
            };
            return (null, err, code);
        }
        catch
        {
            return (null, "Ingen forbindelse til licens-serveren. Tjek internettet og proev igen.", 0);
        }
    }

    /// <summary>
    /// A token is two base64url segments joined by '.': the JSON payload bytes and a DER-encoded
    /// ECDSA signature over their SHA-256 hash. "a.b.c" fails on the part count, and the JSON is
    /// only parsed once the signature checks out.
    /// </summary>
    private static bool VerifyToken(string token, out TokenPayload? payload)
    {
        payload = null;
        var parts = token.Split('.');
        if (parts.Length != 2) return false;
        byte[] bytes;
        byte[] sig;
        try
        {
            bytes = B64UrlDecode(parts[0]);
            sig = B64UrlDecode(parts[1]);
        }
        catch
        {
            return false;
        }
        try
        {
            // The public key is imported again on each call, and any import, verify or parse
            // exception gives false.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            if (!ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return false;
            payload = JsonSerializer.Deserialize<TokenPayload>(bytes);
            return payload != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns base64url into standard base64 and adds back the padding. For example, "YWI" (length
    /// 3) becomes "YWI=". A length of 1 mod 4 gets no padding, so FromBase64String throws, and
    /// VerifyToken catches that.
    /// </summary>
    private static byte[] B64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    // ── Machine fingerprint ───────────────────────────────────────────────────

    private static string? _fp;
    /// <summary>
    /// Computed once and then cached: the SHA-256 of the prefix plus the HKLM MachineGuid, or of
    /// the machine name if that can't be read, as 64 uppercase hex characters. TrialGuard.MachineId
    /// builds the same value.
    /// </summary>
    private static string Fingerprint
    {
        get
        {
            if (_fp != null) return _fp;
            string guid;
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            catch { guid = Environment.MachineName; }
            _fp = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ScaleTranslate|" + guid)));
            return _fp;
        }
    }

    // ── Token storage (DPAPI-sealed, registry + file) ─────────────────────────

    private const string RegPath = @"Software\STRuntime";
    /// <summary>
    /// Both values sit under the HKCU key that TrialGuard also uses for its "state" value.
    /// </summary>
    private const string RegName = "lic";
    private const string RegNameRevoked = "licrev";

    /// <summary>
    /// The folder is shared by all users, but the contents are sealed with CurrentUser scope, so
    /// another account can't unprotect them and LoadToken skips the file.
    /// </summary>
    private static string FilSti =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "STRuntime", "lic.dat");

    /// <summary>
    /// If Protect throws, nothing is written. Otherwise the same base64 string goes to the registry
    /// and to the file, each write succeeding or failing on its own.
    /// </summary>
    private static void SaveToken(string token)
    {
        byte[] sealedBytes;
        try { sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser); }
        catch { return; }
        string val = Convert.ToBase64String(sealedBytes);
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPath);
            k?.SetValue(RegName, val, RegistryValueKind.String);
        }
        catch { }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilSti)!);
            File.WriteAllText(FilSti, val);
        }
        catch { }
    }

    /// <summary>
    /// Passing false to DeleteValue means a missing value is not an error.
    /// </summary>
    private static void ClearToken()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath, true);
            k?.DeleteValue(RegName, false);
        }
        catch { }
        try { if (File.Exists(FilSti)) File.Delete(FilSti); } catch { }
    }

    /// <summary>
    /// Tries the registry first and then the file; the first value that decodes and unprotects is
    /// returned. The signature is not checked here, which is why every caller runs VerifyToken.
    /// </summary>
    private static string? LoadToken()
    {
        foreach (var val in new[] { LaesReg(), LaesFil() })
        {
            if (string.IsNullOrEmpty(val)) continue;
            try
            {
                byte[] sealedBytes = Convert.FromBase64String(val);
                byte[] plain = ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { }
        }
        return null;
    }

    private static string? LaesReg()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            return k?.GetValue(RegName) as string;
        }
        catch { return null; }
    }

    private static string? LaesFil()
    {
        try { return File.Exists(FilSti) ? File.ReadAllText(FilSti) : null; } catch { return null; }
    }

    private static string RevFilSti =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "STRuntime", "licrev.dat");

    /// <summary>
    /// The file is only read when the registry value is empty. Its text is trimmed; the registry
    /// value is used as read.
    /// </summary>
    private void LoadRevoked()
    {
        string val = "";
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            val = k?.GetValue(RegNameRevoked) as string ?? "";
        }
        catch { }
        if (val == "")
        {
            try { if (File.Exists(RevFilSti)) val = File.ReadAllText(RevFilSti).Trim(); } catch { }
        }
        _revokedKey = val;
        IsRevoked = val.Length > 0;
    }

    /// <summary>
    /// Only revoked=true with a non-empty key records a revocation; every other call, including
    /// SetRevoked(true, ""), clears both stores.
    /// </summary>
    private void SetRevoked(bool revoked, string key = "")
    {
        if (revoked && key.Length > 0)
        {
            _revokedKey = key;
            IsRevoked = true;
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(RegPath);
                k?.SetValue(RegNameRevoked, key, RegistryValueKind.String);
            }
            catch { }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RevFilSti)!);
                File.WriteAllText(RevFilSti, key);
            }
            catch { }
        }
        else
        {
            _revokedKey = "";
            IsRevoked = false;
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RegPath, true);
                k?.DeleteValue(RegNameRevoked, false);
            }
            catch { }
            try { if (File.Exists(RevFilSti)) File.Delete(RevFilSti); } catch { }
        }
    }
}
