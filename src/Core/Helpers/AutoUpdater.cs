// Downloads and starts the file that version.json names when its version is newer; errors go to the caller.
using System.Diagnostics;
using System.Net.Http.Json;

namespace EasySmartCardReader.Core.Helpers;

public static class AutoUpdater
{
    private static readonly HttpClient Http = new();

    public static async Task CheckAndApplyUpdateAsync(string url, Action<string> log)
    {
        var info = (await Http.GetFromJsonAsync<UpdateInfo>(url))!;
        var current = typeof(AutoUpdater).Assembly.GetName().Version!;
        // A malformed version throws, and like every failure here it reaches the caller.
        if (Version.Parse(info.Version) <= current)
        {
            log($"Verzija {current.ToString(3)} je aktuelna.");
            return;
        }
        var source = new Uri(new Uri(url), info.Url);
        // Saved in the temp folder under the downloaded name, replacing any earlier file.
        var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(source.LocalPath));
        log($"Preuzimam verziju {info.Version} u {file}");
        await File.WriteAllBytesAsync(file, await Http.GetByteArrayAsync(source));
        // Adds the owner execute bit so the file can be started directly.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute);
        Process.Start(file);
        log($"Pokrenuto ažuriranje {file}");
    }

    private record UpdateInfo(string Version, string Url);
}
