// Writes app.log and card_reads.log beside the program, as the settings allow.
using System.Text.Json;
using EasySmartCardReader.Core.Models;

namespace EasySmartCardReader.Core.Helpers;

public static class AppLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Defaults apply until RefreshFromSettings replaces them.
    /// </summary>
    private static AppSettingsModel _settings = new();

    public static int CardInsertionDelayMs => _settings.CardInsertionDelayMs;

    public static void RefreshFromSettings(AppSettingsModel settings) => _settings = settings;

    public static void Log(LogLevel level, string message)
    {
        // Writes only when app logging is on and the level reaches the configured minimum; a
        // LogLevel that does not parse lets every level through.
        if (_settings.EnableAppLogging && (!Enum.TryParse(_settings.LogLevel, true, out LogLevel min) || level >= min))
            Append("app.log", $"[{level}] {message}");
    }

    public static void CardRead(string reader, CardData data)
    {
        if (_settings.LogCardReads) Append("card_reads.log", $"[{reader}] {JsonSerializer.Serialize(data)}");
    }

    private static void Append(string file, string line)
    {
        // This switch gates both files, whatever the other flags say.
        if (!_settings.EnableLogging) return;
        lock (Gate)
            File.AppendAllText(AppContext.BaseDirectory + file, $"{DateTime.Now:s} {line}\n");
    }
}
