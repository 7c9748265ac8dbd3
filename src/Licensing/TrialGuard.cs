/*
 * Keeps a trial clock. One record holding machine id, install time, last-seen time, trial length
 * and a tamper flag is sealed and written to an HKCU registry value and to two cache files, and
 * Evaluate reads all three back and merges them. Each Evaluate or Touch judges the merged record
 * against the local UTC clock, moves the last-seen time forward, writes the record back and
 * replaces Status. VerifyOnlineAsync repeats the judgement using the Date header of an HTTP reply
 * as the clock. Storage and network errors are caught, so a store that can't be written just keeps
 * old data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
/// Tamper-resistant 14-day trial clock for ScaleTranslate.
///
/// The install date + last-seen time are recorded in THREE places — the per-user
/// registry, ProgramData, and LocalAppData — each HMAC-sealed, DPAPI-protected and
/// machine-bound. A record whose seal, format or machine id does not match LOCKS
/// the trial; a record that cannot be decrypted is ignored. Turning the system
/// clock back beyond a small tolerance also locks it.
///
/// Reconciliation rule: INSTALL takes the earliest survivor, LAST takes the
/// latest. With every store erased you get a fresh 14-day trial.
/// </summary>
public enum TrialPhase
{
    Active,   // inside the 14 days
    Expired,  // 14 days used up, not licensed
    Locked,   // tampering detected
}

/// <summary>
/// Immutable snapshot; Allowed is true only in the Active phase.
/// </summary>
public sealed class TrialStatus
{
    public TrialPhase Phase { get; init; }
    public int DaysLeft { get; init; }
    public string Reason { get; init; } = "";   // shown to the user when not active
    public bool Allowed => Phase == TrialPhase.Active;
}

public sealed class TrialGuard
{
    /// <summary>Length of the trial in days.</summary>
    private const int DefaultTrialDays = 14;
    /// <summary>
    /// Example: with last-seen at 12:00, a clock reading 11:55 passes, while 11:49 locks the trial.
    /// </summary>
    private const int RollbackToleranceMin = 10;   // small NTP/clock jitter allowance

    private const string RegPath = @"Software\STRuntime";   // HKCU — shared with the licence cache
    private const string RegName = "state";

    // Sealing = HMAC-SHA256 over the record, plus DPAPI(LocalMachine) over the
    // result for every store. The HMAC key is embedded: this raises the bar against
    // casual tampering, not against someone who decompiles the app.
    private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("HMAC_KEY_PLACEHOLDER");
    /// <summary>
    /// Both values must match between Seal and Open. A different Entropy makes Unprotect throw, so
    /// the record is ignored. A different HmacKey fails the MAC check, so the record counts as
    /// altered and locks the trial.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

    /// <summary>
    /// Serialised with its property names into the sealed JSON. Tamper is stored too, so a lock
    /// lasts across restarts.
    /// </summary>
    private sealed class TrialRecord
    {
        public string Machine { get; set; } = "";
        public DateTime InstallUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public int TrialDays { get; set; } = DefaultTrialDays;
        public bool Tamper { get; set; }
    }

    /// <summary>
    /// Used until the constructor's Evaluate replaces it.
    /// </summary>
    public TrialStatus Status { get; private set; } = new TrialStatus { Phase = TrialPhase.Active, DaysLeft = DefaultTrialDays };

    /// <summary>
    /// Merged record from the last Evaluate; VerifyOnlineAsync adjusts this copy and does not
    /// reload the stores.
    /// </summary>
    private TrialRecord _rec = new();

    private readonly bool _bypass;

    public TrialGuard()
    {
        if (_bypass) { Set(TrialPhase.Active, DefaultTrialDays, ""); return; }
        Evaluate();
    }

    /// <summary>Re-evaluate and return the current state. Safe to call on every tick.</summary>
    public TrialStatus Evaluate()
    {
        if (_bypass) return Status;

        var now = DateTime.UtcNow;
        // Stores that can't be decrypted are skipped, so for this check they count the same as
        // stores that don't exist.
        var (stored, alteredSeal) = LoadReconcile();

        // One altered store locks the trial even when the others are valid. The merged dates are
        // kept if any store was valid; otherwise a record starting now is used. Persist then
        // writes the tamper flag to every store.
        if (alteredSeal)
        {
            _rec = stored ?? new TrialRecord { Machine = MachineId(), InstallUtc = now, LastSeenUtc = now, TrialDays = DefaultTrialDays };
            _rec.Tamper = true;
            Persist(_rec);
            return Set(TrialPhase.Locked, 0, "Proeveperioden er blevet aendret.");
        }
        // No readable record starts a fresh trial at now. It is saved here, so Compute does not
        // save it again.
        if (stored == null)
        {
            _rec = new TrialRecord { Machine = MachineId(), InstallUtc = now, LastSeenUtc = now, TrialDays = DefaultTrialDays };
            Persist(_rec);
            return Compute(_rec, now, persist: false);
        }
        _rec = stored;
        return Compute(_rec, now, persist: true);
    }

    /// <summary>Called on every bridge run: bump LastSeen forward and persist into all stores.</summary>
    public TrialStatus Touch() => Evaluate();

    public async Task<TrialStatus> VerifyOnlineAsync(CancellationToken ct = default)
    {
        if (_bypass) return Status;
        var netUtc = await HentBetroetTidAsync(ct).ConfigureAwait(false);
        if (netUtc == null) return Status;   // offline — keep last clock

        var now = netUtc.Value;
        var local = DateTime.UtcNow;

        // If the local clock had been ahead, the stored last-seen time is pulled back to network
        // time. For example, 15:00 stored against 14:30 from the network becomes 14:30, so Judge
        // does not see a rollback.
        if (_rec.LastSeenUtc > now.AddMinutes(RollbackToleranceMin))
            _rec.LastSeenUtc = now;

        // The tamper flag is cleared only when the local and network clocks agree within an hour:
        // a 45-minute gap clears it, a 90-minute gap does not.
        if (_rec.Tamper && Math.Abs((now - local).TotalHours) < 1)
            _rec.Tamper = false;

        if (now > _rec.LastSeenUtc)
            _rec.LastSeenUtc = now;

        return Compute(_rec, now, persist: true);
    }

    private TrialStatus Compute(TrialRecord rec, DateTime now, bool persist)
    {
        var (phase, days, reason) = Judge(rec, now);
        if (persist) Persist(rec);
        return Set(phase, days, reason);
    }

    /// <summary>
    /// Changes rec as it goes, setting Tamper or moving LastSeenUtc forward, so that Compute's
    /// Persist saves those changes.
    /// </summary>
    private static (TrialPhase, int, string) Judge(TrialRecord rec, DateTime now)
    {
        if (rec.Tamper) return (TrialPhase.Locked, 0, "Proeveperioden er blevet aendret.");
        if (now < rec.LastSeenUtc.AddMinutes(-RollbackToleranceMin))
        {
            rec.Tamper = true;
            return (TrialPhase.Locked, 0, "Systemuret er stillet tilbage.");
        }
        if (now > rec.LastSeenUtc) rec.LastSeenUtc = now;

        // Example: 14 trial days, installed 3.2 days ago: left = ceil(10.8) = 11. At 13.9 days,
        // left = ceil(0.1) = 1. An install time 2 days in the future gives 16.
        double elapsed = (now - rec.InstallUtc).TotalDays;
        int left = (int)Math.Ceiling(rec.TrialDays - elapsed);
        if (elapsed >= rec.TrialDays)
            return (TrialPhase.Expired, 0, "Proeveperioden er udloebet.");
        return (TrialPhase.Active, Math.Max(1, left), "");
    }

    private TrialStatus Set(TrialPhase phase, int days, string reason)
    {
        Status = new TrialStatus { Phase = phase, DaysLeft = days, Reason = reason };
        return Status;
    }

    // ------------------------------------------------------------------ stores

    private static string? _cachedMachine;

    /// <summary>
    /// Merges the valid stores: earliest install, latest last-seen, largest trial length (0 or less
    /// counts as the default), and tamper if any store has it set. Example: stores installed on day
    /// 0 and day 3 give day 0.
    /// </summary>
    private (TrialRecord? rec, bool altered) LoadReconcile()
    {
        var found = new List<TrialRecord>();
        bool altered = false;
        string me = MachineId();
        foreach (var stored in AlleStashes())
        {
            if (stored == null) continue;
            var (rec, bad) = Open(stored, me);
            if (bad) altered = true;
            else if (rec != null) found.Add(rec);
        }
        if (found.Count == 0) return (null, altered);
        return (new TrialRecord
        {
            Machine = me,
            InstallUtc = found.Min(r => r.InstallUtc),
            LastSeenUtc = found.Max(r => r.LastSeenUtc),
            TrialDays = found.Max(r => r.TrialDays <= 0 ? DefaultTrialDays : r.TrialDays),
            Tamper = found.Any(r => r.Tamper),
        }, altered);
    }

    /// <summary>
    /// The same sealed string goes to all three stores, and a failed write does not stop the
    /// others.
    /// </summary>
    private void Persist(TrialRecord rec)
    {
        string sealedValue = Seal(rec);
        SkrivRegistry(sealedValue);
        SkrivFil(ProgramDataSti, sealedValue);
        SkrivFil(LocalAppSti, sealedValue);
    }

    /// <summary>
    /// Yields in the order registry, ProgramData, LocalAppData, with null for any store that is
    /// missing or unreadable.
    /// </summary>
    private IEnumerable<string?> AlleStashes()
    {
        yield return LaesRegistry();
        yield return LaesFil(ProgramDataSti);
        yield return LaesFil(LocalAppSti);
    }

    /// <summary>
    /// JSON, then HMAC-SHA256, then "base64(json).base64(mac)", then DPAPI with LocalMachine scope,
    /// then base64. LocalMachine scope lets any account on this machine open the record.
    /// </summary>
    private static string Seal(TrialRecord rec)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(rec);
        byte[] mac = HMACSHA256.HashData(HmacKey, json);
        string body = Convert.ToBase64String(json) + "." + Convert.ToBase64String(mac);
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(body), Entropy, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// Base64, DPAPI or JSON exceptions return (null, false) and the record is ignored. A wrong
    /// part count, a MAC mismatch or another machine's id returns (null, true), which counts as
    /// altered. FixedTimeEquals returns false when the lengths differ.
    /// </summary>
    private static (TrialRecord? rec, bool altered) Open(string stored, string me)
    {
        try
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.LocalMachine);
            var parts = Encoding.UTF8.GetString(plain).Split('.');
            if (parts.Length != 2) return (null, true);
            byte[] json = Convert.FromBase64String(parts[0]);
            byte[] mac = Convert.FromBase64String(parts[1]);
            byte[] expected = HMACSHA256.HashData(HmacKey, json);
            if (!CryptographicOperations.FixedTimeEquals(mac, expected)) return (null, true);
            var rec = JsonSerializer.Deserialize<TrialRecord>(json);
            if (rec == null) return (null, false);
            if (!string.Equals(rec.Machine, me, StringComparison.OrdinalIgnoreCase)) return (null, true);
            return (rec, false);
        }
        catch { return (null, false); }
    }

    private static string MachineId()
    {
        if (_cachedMachine != null) return _cachedMachine;
        string guid;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { guid = Environment.MachineName; }
        _cachedMachine = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ScaleTranslate|" + guid)));
        return _cachedMachine;
    }

    /// <summary>
    /// Takes the time from the Date header of a HEAD reply of any status, with a 5-second timeout.
    /// It returns null if the header is absent or any exception occurs.
    /// </summary>
    private static async Task<DateTime?> HentBetroetTidAsync(CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var req = new HttpRequestMessage(HttpMethod.Head, "https://time-source.example/");
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.Headers.Date?.UtcDateTime;
        }
        catch { return null; }
    }

    /// <summary>
    /// Both cache files are named cache.dat: this one is in the machine-wide data folder, the other
    /// one below it in the per-user local folder.
    /// </summary>
    private static string ProgramDataSti =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "STRuntime", "cache.dat");

    private static string LocalAppSti =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "STRuntime", "cache.dat");

    private static string? LaesRegistry()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            return k?.GetValue(RegName) as string;
        }
        catch { return null; }
    }

    private static void SkrivRegistry(string value)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPath);
            k?.SetValue(RegName, value, RegistryValueKind.String);
        }
        catch { }
    }

    private static string? LaesFil(string sti)
    {
        try { return File.Exists(sti) ? File.ReadAllText(sti) : null; } catch { return null; }
    }

    private static void SkrivFil(string sti, string value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sti)!);
            File.WriteAllText(sti, value);
        }
        catch { }
    }
}
