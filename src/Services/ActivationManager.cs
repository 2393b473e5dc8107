using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TorriBex.Services;

/// <summary>What ValidateCurrentLicense found. LicenseType is never null.</summary>
public class LicenseValidationResult
{
    public LicenseStatus Status { get; init; }
    public string LicenseType { get; init; } = string.Empty;
    public DateTime? ExpirationDate { get; init; }
    public bool IsValid => Status == LicenseStatus.Valid;
}

/// <summary>The stored activation state the screens read and change (trial counter, licence type).</summary>
public class ActivationData
{
    public string LicenseType { get; set; } = "None";
    public int TrialCasesCount { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? LicenseKey { get; set; }
}

/// <summary>The signed content of an activation key.</summary>
public class LicensePayload
{
    public string MachineId { get; set; } = string.Empty;
    public string LicenseType { get; set; } = string.Empty;
    public DateTime? ExpirationDate { get; set; }
}

/// <summary>
/// Offline licensing. The vendor signs a key "payload.signature" (Base64Url, ECDSA P-256/SHA-256)
/// for the machine id the user sends; the program only verifies it with the embedded public key.
/// State lives in the program's folder: activation.dat (ActivationData) and license.guard (the last
/// trusted run and a SHA-256 of activation.dat, so a damaged or half-deleted pair is noticed).
/// Nothing here throws.
/// </summary>
public static class ActivationManager
{
    /// <summary>
    /// The vendor's ECDSA public key (PEM). Deliberately empty in the sources: the vendor's build
    /// supplies it. While it is empty no key verifies, so only the trial can run.
    /// </summary>
    private const string VendorPublicKeyPem = "";

    /// <summary>A clock set back by less than this (time sync) is not taken for tampering.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    private static readonly string AppFolder = Path.GetDirectoryName(StorageManager.GetDatabasePath())!;
    internal static readonly string DataFile = Path.Combine(AppFolder, "activation.dat");
    internal static readonly string GuardFile = Path.Combine(AppFolder, "license.guard");

    private sealed class Guard
    {
        public DateTime LastTrustedRunUtc { get; set; }
        public string DataHash { get; set; } = string.Empty;
    }

    public static LicenseValidationResult ValidateCurrentLicense()
    {
        try
        {
            bool hasData = File.Exists(DataFile), hasGuard = File.Exists(GuardFile);
            if (!hasData && !hasGuard)
                return new LicenseValidationResult { Status = LicenseStatus.MissingLicense, LicenseType = "None" };
            if (!TryReadStored(out var data, out var guard))
                return new LicenseValidationResult { Status = LicenseStatus.LicensingSecurity, LicenseType = "None" };

            var now = TestClock.UtcNow;
            if (now + ClockTolerance < guard.LastTrustedRunUtc)
                return new LicenseValidationResult { Status = LicenseStatus.ClockTampered, LicenseType = data.LicenseType };
            if (now > guard.LastTrustedRunUtc)
                WriteGuard(now, HashFile());

            if (data.LicenseType == "Trial")
                return new LicenseValidationResult { Status = LicenseStatus.Valid, LicenseType = "Trial" };
            if (string.IsNullOrWhiteSpace(data.LicenseKey))
                return new LicenseValidationResult { Status = LicenseStatus.MissingLicense, LicenseType = data.LicenseType };
            if (!LicenseKeyHelper.ValidateKey(data.LicenseKey, out var payload) || payload == null)
                return new LicenseValidationResult { Status = LicenseStatus.InvalidSignature, LicenseType = data.LicenseType };

            var status = payload.MachineId != GetMachineId() ? LicenseStatus.MachineMismatch
                : payload.ExpirationDate.HasValue && payload.ExpirationDate.Value < now ? LicenseStatus.Expired
                : LicenseStatus.Valid;
            return new LicenseValidationResult { Status = status, LicenseType = payload.LicenseType, ExpirationDate = payload.ExpirationDate };
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(ex, "Handled exception");
            return new LicenseValidationResult { Status = LicenseStatus.LicensingSecurity, LicenseType = "None" };
        }
    }

    /// <summary>The stored data, or a default (no licence, no trial cases) when none is stored or it cannot be read.</summary>
    public static ActivationData GetActivationData()
    {
        try
        {
            if (File.Exists(DataFile))
                return JsonSerializer.Deserialize<ActivationData>(File.ReadAllText(DataFile)) ?? new ActivationData();
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(ex, "Handled exception");
        }
        return new ActivationData();
    }

    /// <summary>Stores the data and its guard; the last trusted run only moves forward.</summary>
    public static void SaveActivationData(ActivationData data)
    {
        try
        {
            Directory.CreateDirectory(AppFolder);
            DateTime lastRun = TestClock.UtcNow;
            if (TryReadGuard(out var old) && old.LastTrustedRunUtc > lastRun)
                lastRun = old.LastTrustedRunUtc;
            File.WriteAllText(DataFile, JsonSerializer.Serialize(data));
            WriteGuard(lastRun, HashFile());
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(ex, "Handled exception");
        }
    }

    /// <summary>A stable id of this device: a hash of the OS machine id, in four groups of hex digits.</summary>
    public static string GetMachineId()
    {
        string source = Environment.MachineName;
        try
        {
            if (OperatingSystem.IsWindows())
                source = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? source;
            else if (File.Exists("/etc/machine-id"))
                source = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(ex, "Handled exception");
        }
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TorriBex|" + source)));
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }

    /// <summary>
    /// Stores a key whose signature verifies and whose machine id is this device's (an expired key
    /// too), copying its type and expiry. Returns false, storing nothing, for any other key.
    /// </summary>
    public static bool Activate(string key)
    {
        key = key?.Trim() ?? string.Empty;
        if (!LicenseKeyHelper.ValidateKey(key, out var payload) || payload == null || payload.MachineId != GetMachineId())
            return false;
        var data = GetActivationData();
        data.LicenseKey = key;
        data.LicenseType = payload.LicenseType;
        data.ExpirationDate = payload.ExpirationDate;
        SaveActivationData(data);
        return true;
    }

    public static class LicenseKeyHelper
    {
        /// <summary>True when the key decodes and its signature verifies with the vendor's public key (also when expired).</summary>
        public static bool ValidateKey(string? key, out LicensePayload? payload)
        {
            payload = null;
            try
            {
                var parts = key?.Trim().Split('.');
                if (parts == null || parts.Length != 2 || string.IsNullOrEmpty(VendorPublicKeyPem))
                    return false;
                byte[] body = Base64Url.DecodeFromChars(parts[0]);
                byte[] signature = Base64Url.DecodeFromChars(parts[1]);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(VendorPublicKeyPem);
                if (!ecdsa.VerifyData(body, signature, HashAlgorithmName.SHA256))
                    return false;
                var decoded = JsonSerializer.Deserialize<LicensePayload>(body);
                if (decoded == null || string.IsNullOrEmpty(decoded.MachineId) || string.IsNullOrEmpty(decoded.LicenseType))
                    return false;
                payload = decoded;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    private static bool TryReadStored(out ActivationData data, out Guard guard)
    {
        data = new ActivationData();
        if (!TryReadGuard(out guard) || !File.Exists(DataFile) || guard.DataHash != HashFile())
            return false;
        data = JsonSerializer.Deserialize<ActivationData>(File.ReadAllText(DataFile)) ?? new ActivationData();
        return true;
    }

    private static bool TryReadGuard(out Guard guard)
    {
        guard = new Guard();
        try
        {
            if (!File.Exists(GuardFile))
                return false;
            guard = JsonSerializer.Deserialize<Guard>(File.ReadAllText(GuardFile)) ?? new Guard();
            return guard.DataHash.Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string HashFile() => File.Exists(DataFile) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(DataFile))) : string.Empty;

    private static void WriteGuard(DateTime lastTrustedRunUtc, string dataHash)
        => File.WriteAllText(GuardFile, JsonSerializer.Serialize(new Guard { LastTrustedRunUtc = lastTrustedRunUtc, DataHash = dataHash }));
}
