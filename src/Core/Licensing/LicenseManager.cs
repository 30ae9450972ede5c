// Asks the licence server about this machine; anything but a valid answer is unlicensed.
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using EasySmartCardReader.Core.Helpers;

namespace EasySmartCardReader.Core.Licensing;

public record LicenseInfo(string StatusName, string TierName, int DaysRemaining, string DeviceName, string HardwareFingerprint);

public class LicenseManager
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// SHA-256 of machine name, processor count and OS version joined by |, as 64 hex digits; a
    /// change in any of the three gives a new fingerprint.
    /// </summary>
    private static readonly string Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion}")));
    /// <summary>
    /// The fallback used before the first check and after any failed or invalid check.
    /// </summary>
    private static readonly LicenseInfo Unlicensed = new("Unlicensed", "none", 0, Environment.MachineName, Fingerprint);
    private string? _serverUrl;

    public static LicenseManager Instance { get; } = new();

    public LicenseInfo CurrentLicense { get; private set; } = Unlicensed;

    public void Initialize(string serverUrl)
    {
        _serverUrl = serverUrl;
        // Blocks the caller until the first check ends; even on failure, CurrentLicense is set to
        // Unlicensed.
        ValidateAsync().GetAwaiter().GetResult();
    }

    public async Task ValidateAsync()
    {
        Answer? answer = null;
        try
        {
            // Network errors, the 5-second timeout, a non-success status or unreadable JSON all
            // land in the catch with answer still null.
            using var response = await Http.PostAsJsonAsync($"{_serverUrl}/api/validate", new { fingerprint = Fingerprint, deviceName = Environment.MachineName });
            answer = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Answer>();
        }
        catch (Exception ex)
        {
            AppLog.Log(LogLevel.Warning, $"Provera licence nije uspela: {ex.Message}");
        }
        // Only an answer with Valid true is used, and the device name and fingerprint are always
        // the local ones.
        CurrentLicense = answer is { Valid: true }
            ? new(answer.Status, answer.Tier, answer.DaysRemaining, Environment.MachineName, Fingerprint)
            : Unlicensed;
        AppLog.Log(LogLevel.Information, $"Licenca: {CurrentLicense.StatusName}");
    }

    private record Answer(bool Valid, string Status, string Tier, int DaysRemaining);
}
