// The settings Worker hands to AppLog, and a card read's result.
namespace EasySmartCardReader.Core.Models;

public class AppSettingsModel
{
    /// <summary>
    /// Parsed case-insensitively by AppLog; a name that does not parse lets every level through.
    /// </summary>
    public string LogLevel { get; set; } = "Information";
    public bool EnableAppLogging { get; set; } = true;
    public bool EnableLogging { get; set; } = true;
    public bool LogCardReads { get; set; } = true;
    /// <summary>
    /// Milliseconds the watch loop waits after noticing a card before reading it.
    /// </summary>
    public int CardInsertionDelayMs { get; set; } = 500;
}

/// <summary>
/// A record so that with can copy it; Success stays false and DocumentType stays UNKNOWN until
/// ReadCard sets them.
/// </summary>
public record CardData
{
    public bool Success { get; set; }
    public string DocumentType { get; set; } = "UNKNOWN";
    public string? Atr { get; set; }
    public string? FullName { get; set; }
    public string? RegNumber { get; set; }
    public string? Error { get; set; }
}
