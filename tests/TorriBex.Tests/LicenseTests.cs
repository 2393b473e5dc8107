/*
 * Drives ActivationManager through its data file and guard file, the way the start and licence
 * screens read them. Each test begins with both files deleted, then starts a trial, saves data, or
 * damages a file before checking the status that ValidateCurrentLicense reports. The last test
 * checks PasswordHelper hashing and the default-credentials test.
 */
using System.Text.Json.Nodes;
using TorriBex.Helpers;
using TorriBex.Services;
using Xunit;

namespace TorriBex.Tests;

/// <summary>
/// The licence state as the start and the licence screens read it. No signed key can exist here
/// (the vendor's public key is not in the sources), so every key is refused.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with neither file present.
    /// </summary>
    public LicenseTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ActivationManager.DataFile)!);
        File.Delete(ActivationManager.DataFile);
        File.Delete(ActivationManager.GuardFile);
    }

    /// <summary>As WelcomeView's trial button does it.</summary>
    private static void StartTrial()
    {
        var data = ActivationManager.GetActivationData();
        data.LicenseType = "Trial";
        ActivationManager.SaveActivationData(data);
    }

    [Fact]
    public void FreshInstallIsMissingAndStartedTrialIsValid()
    {
        // With both files absent, the state reads as a fresh install: MissingLicense rather than
        // LicensingSecurity.
        Assert.Equal(LicenseStatus.MissingLicense, ActivationManager.ValidateCurrentLicense().Status);

        StartTrial();
        var data = ActivationManager.GetActivationData();
        // The trial case count saved here must read back unchanged after validation.
        data.TrialCasesCount = 2;
        ActivationManager.SaveActivationData(data);

        var result = ActivationManager.ValidateCurrentLicense();
        Assert.True(result.IsValid);
        Assert.Equal("Trial", result.LicenseType);
        Assert.Equal(2, ActivationManager.GetActivationData().TrialCasesCount);
    }

    [Theory]
    [InlineData("not-a-key")]
    [InlineData("eyJNYWNoaW5lSWQiOiJ4In0.c2lnbmF0dXJl")]
    public void GarbledKeyIsRefusedAndLeavesStoredDataAlone(string key)
    {
        StartTrial();
        // The data file's bytes are kept to show that a refused activation does not rewrite the
        // stored data.
        byte[] before = File.ReadAllBytes(ActivationManager.DataFile);

        Assert.False(ActivationManager.Activate(key));
        // A key that fails validation also gives a null payload.
        Assert.False(ActivationManager.LicenseKeyHelper.ValidateKey(key, out var payload));
        Assert.Null(payload);
        Assert.Equal(before, File.ReadAllBytes(ActivationManager.DataFile));
        Assert.Equal("Trial", ActivationManager.ValidateCurrentLicense().LicenseType);
    }

    [Fact]
    public void StoredKeyThatDoesNotVerifyIsInvalidSignature()
    {
        // Saving through SaveActivationData keeps both files consistent, so the only fault left is
        // the key's signature, which reports InvalidSignature.
        ActivationManager.SaveActivationData(new ActivationData { LicenseType = "Lifetime", LicenseKey = "eyJ4Ijp9.AAAA" });

        Assert.Equal(LicenseStatus.InvalidSignature, ActivationManager.ValidateCurrentLicense().Status);
    }

    [Fact]
    public void LastTrustedRunInTheFutureIsClockTamperedAndKept()
    {
        StartTrial();
        var guard = JsonNode.Parse(File.ReadAllText(ActivationManager.GuardFile))!;
        var future = DateTime.UtcNow.AddDays(1);
        // The last trusted run is moved one day ahead of the current UTC clock.
        guard["LastTrustedRunUtc"] = future;
        File.WriteAllText(ActivationManager.GuardFile, guard.ToJsonString());

        Assert.Equal(LicenseStatus.ClockTampered, ActivationManager.ValidateCurrentLicense().Status);
        // Saving again must not overwrite the future timestamp, so the status stays ClockTampered.
        ActivationManager.SaveActivationData(ActivationManager.GetActivationData());

        Assert.Equal(LicenseStatus.ClockTampered, ActivationManager.ValidateCurrentLicense().Status);
        var kept = JsonNode.Parse(File.ReadAllText(ActivationManager.GuardFile))!["LastTrustedRunUtc"]!.GetValue<DateTime>();
        // The value read back is converted to UTC before it is compared.
        Assert.Equal(future, kept.ToUniversalTime());
    }

    [Theory]
    [InlineData("deleteGuard")]
    [InlineData("deleteData")]
    [InlineData("editData")]
    [InlineData("garbleGuard")]
    public void DamagedOrPartlyDeletedDataIsLicensingSecurity(string damage)
    {
        StartTrial();
        // Removing either file, rewriting the data file by hand, or making the guard file
        // unparsable all report LicensingSecurity, unlike the fresh install where both files are
        // gone.
        switch (damage)
        {
            case "deleteGuard": File.Delete(ActivationManager.GuardFile); break;
            case "deleteData": File.Delete(ActivationManager.DataFile); break;
            case "editData": File.WriteAllText(ActivationManager.DataFile, "{\"LicenseType\":\"Lifetime\"}"); break;
            case "garbleGuard": File.WriteAllText(ActivationManager.GuardFile, "{garbage"); break;
        }

        Assert.Equal(LicenseStatus.LicensingSecurity, ActivationManager.ValidateCurrentLicense().Status);
    }

    [Fact]
    public void PasswordHashVerifiesOnlyItsPasswordAndIsSalted()
    {
        string hash = PasswordHelper.HashPassword("Clinic#2024");

        // Verification is case sensitive, and a stored value that is not a hash fails.
        Assert.True(PasswordHelper.VerifyPassword("Clinic#2024", hash));
        Assert.False(PasswordHelper.VerifyPassword("clinic#2024", hash));
        Assert.False(PasswordHelper.VerifyPassword("Clinic#2024", "plain-text"));
        // Hashing the same password twice gives different results, so each hash carries its own
        // salt.
        Assert.NotEqual(hash, PasswordHelper.HashPassword("Clinic#2024"));
        // "admin" is treated as default credentials, and the chosen password is not.
        Assert.True(PasswordHelper.IsDefaultCredentials("admin"));
        Assert.False(PasswordHelper.IsDefaultCredentials("Clinic#2024"));
    }
}
