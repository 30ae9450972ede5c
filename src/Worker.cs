/*
 * Runs the card service's whole lifetime inside one ExecuteAsync call. It reads settings from
 * configuration, hands them to AppLog, and starts the licence. It starts the WebSocket server and
 * then the card reader. It also launches a loop that checks for updates and the licence, and wires
 * reader events to WebSocket broadcasts. It then idles until shutdown, when it stops the reader
 * first and then the server.
 */
using EasySmartCardReader.Core;
using EasySmartCardReader.Core.Interfaces;
using EasySmartCardReader.Core.WebSocket;
using EasySmartCardReader.Core.Helpers;
using EasySmartCardReader.Core.Licensing;
using EasySmartCardReader.Core.Models;

namespace EasySmartCardReader.Service;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ICardReaderService _cardReaderService;
    /// <summary>
    /// This is the singleton instance Program registers, so its port is set there and not here.
    /// </summary>
    private readonly CardWebSocketServer _webSocketServer;
    private readonly IConfiguration _configuration;

    public Worker(
        ILogger<Worker> logger,
        ICardReaderService cardReaderService,
        CardWebSocketServer webSocketServer,
        IConfiguration configuration)
    {
        _logger = logger;
        _cardReaderService = cardReaderService;
        _webSocketServer = webSocketServer;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("🚀 EasySmartCardReader pozadinski servis pokrenut u {time}", DateTimeOffset.Now);

        // Ispisujemo aktivnu konfiguraciju radi dijagnostike
        var currentLogLevel = _configuration.GetValue<string>("LogLevel", "Information") ?? "Information";
        // Each GetValue reads a top-level configuration key and falls back to the given default
        // when the key is missing. For example, with no CardInsertionDelayMs key the delay is 500.
        var enableAppLogging = _configuration.GetValue<bool>("EnableAppLogging", true);
        var enableLogging = _configuration.GetValue<bool>("EnableLogging", true);
        var logCardReads = _configuration.GetValue<bool>("LogCardReads", true);
        var insertionDelay = _configuration.GetValue<int>("CardInsertionDelayMs", 500);

        // Učitavanje postavki
        AppLog.RefreshFromSettings(new AppSettingsModel
        {
            LogLevel = currentLogLevel,
            EnableAppLogging = enableAppLogging,
            EnableLogging = enableLogging,
            LogCardReads = logCardReads,
            CardInsertionDelayMs = insertionDelay
        });

        _logger.LogInformation("📝 Nivo logovanja aplikacije: {LogLevel} (Fajl: {FileLog})", currentLogLevel, enableAppLogging ? "Aktivan (app.log)" : "Isključen");
        _logger.LogInformation("⏱️ Kašnjenje pre očitavanja: {Delay} ms | Logovanje kartica: {CardLog}", insertionDelay, logCardReads ? "DA (card_reads.log)" : "NE");

        // The value is read once into a local that the CardRead handler captures, so every read
        // during this run uses the value from startup.
        var convertToLatin = _configuration.GetValue<bool>("ConvertToLatin", true);
        _logger.LogInformation("🔤 Konverzija Ćirilice u Latinicu: {Status}", convertToLatin ? "Aktivirana (DA)" : "Isključena (NE)");

        // --- INICIJALIZUJEMO EASY LICENSE ---
        var licenseApiUrl = _configuration.GetValue<string>("LicenseServerUrl", "https://license.vendor.example") ?? "https://license.vendor.example";
        // The licence is initialised with the configured server URL before its current state is
        // read and logged.
        LicenseManager.Instance.Initialize(licenseApiUrl);
        var lic = LicenseManager.Instance.CurrentLicense;
        // Only up to the first eight characters of the fingerprint are logged. Math.Min keeps
        // Substring in range for shorter values, so a 5-character fingerprint gives Substring(0,
        // 5).
        _logger.LogInformation("🔐 EasyLicense Status: [{Status}] ({Tier}) | Preostalo dana: {Days} | Uređaj: {Device} ({Fp})",
            lic.StatusName, lic.TierName, lic.DaysRemaining, lic.DeviceName, lic.HardwareFingerprint.Substring(0, Math.Min(8, lic.HardwareFingerprint.Length)));

        // Dijagnostička poruka - gde se nalaze logovi
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // These lines only log the expected locations beside the executable's base directory.
        // Nothing is created here.
        _logger.LogInformation("📋 Detaljni log očitanih kartica: {Path}", Path.Combine(baseDir, "card_reads.log"));
        _logger.LogInformation("📋 Dijagnostički log aplikacije: {Path}", Path.Combine(baseDir, "app.log"));

        // 1. Startujemo lokalni WebSocket server za Web klijente
        await _webSocketServer.StartAsync();

        // 2. Startujemo fizičko čitanje kartica
        await _cardReaderService.StartAsync(stoppingToken);

        // 3. Pokrećemo AutoUpdater u pozadini (periodična provera novih verzija sa servera)
        _ = Task.Run(async () =>
        {
            // The first update check waits 3 seconds. This Delay sits outside any try, so a
            // shutdown during the wait ends the task before any check runs.
            await Task.Delay(3000, stoppingToken);
            
            var updateUrl = _configuration.GetValue<string>("UpdateCheckUrl", "https://updates.vendor.example/version.json") ?? "https://updates.vendor.example/version.json";
            var updateIntervalHours = _configuration.GetValue<int>("UpdateIntervalHours", 24);
            // A zero or negative interval is replaced by 24, so such a setting gives a daily
            // check.
            if (updateIntervalHours < 1) updateIntervalHours = 24;
            
            try
            {
                // A failed first check is only logged as a warning, and the maintenance loop below
                // still starts.
                await AutoUpdater.CheckAndApplyUpdateAsync(updateUrl, msg => _logger.LogInformation("{Msg}", msg));
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Greška pri inicijalnoj proveri ažuriranja: {Msg}", ex.Message);
            }

            // Both timers count from this moment, so the next update check is one interval later
            // and the next licence check is 12 hours later.
            var lastUpdateCheck = DateTime.UtcNow;
            var lastLicenseCheck = DateTime.UtcNow;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The loop wakes every 30 minutes, so a check runs on the first wake at or
                    // past its deadline. With a 5-hour interval, that is after 10 wakes.
                    await Task.Delay(TimeSpan.FromMinutes(30), stoppingToken);

                    if ((DateTime.UtcNow - lastUpdateCheck).TotalHours >= updateIntervalHours)
                    {
                        _logger.LogInformation("🔄 Pokrećem periodičnu proveru novih verzija...");
                        await AutoUpdater.CheckAndApplyUpdateAsync(updateUrl, msg => _logger.LogInformation("{Msg}", msg));
                        // The timestamp moves only after a check that does not throw. After a
                        // failure, the catch logs it and the next wake tries again.
                        lastUpdateCheck = DateTime.UtcNow;
                    }

                    // The licence is revalidated at most every 12 hours, checked on the same
                    // 30-minute wakes.
                    if ((DateTime.UtcNow - lastLicenseCheck).TotalHours >= 12)
                    {
                        await LicenseManager.Instance.ValidateAsync();
                        lastLicenseCheck = DateTime.UtcNow;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation during the delay ends the loop. Any other exception is
                    // logged, and the loop continues.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Greška u pozadinskoj petlji održavanja: {Msg}", ex.Message);
                }
            }
        }, stoppingToken);

        // Ako klijent traži ponovno čitanje kartice (on-demand poll)
        CardWebSocketServer.OnReReadRequested = async () =>
        {
            // The hook is a static member of the server class, so it is shared rather than tied to
            // this instance. Whatever ReadInsertedCardAsync returns is handed straight back to the
            // server.
            _logger.LogInformation("🔄 Ponovno očitavanje kartice na zahtev klijenta...");
            return await _cardReaderService.ReadInsertedCardAsync();
        };

        // 4. Prevezujemo očitavanja kartica (CardRead event) sa emitovanjem preko WebSocket-a
        _cardReaderService.CardReading += async (sender, readerName) =>
        {
            // Only the reader name is broadcast here, which tells clients that a read has started.
            _logger.LogInformation("⏳ Čitanje kartice u toku [{Reader}]. Šaljem CARD_READING klijentima...", readerName);
            await _webSocketServer.BroadcastCardReadingAsync(readerName);
        };

        _cardReaderService.CardRead += async (sender, cardData) =>
        {
            // Transliteration runs on every read, so the log lines and the broadcast both use the
            // converted result.
            var result = CyrillicToLatinConverter.TransliterateCardResult(cardData, convertToLatin);

            if (result.Success)
            {
                // For the log label, the name is used first, then the registration number, then
                // "OK".
                _logger.LogInformation("💳 Uspešno pročitana kartica [{Type}] (ATR: {Atr}) ({NameOrReg}). Šaljem klijentima...", result.DocumentType, result.Atr ?? "N/A", result.FullName ?? result.RegNumber ?? "OK");
            }
            else
            {
                _logger.LogWarning("⚠️ Neuspešno očitavanje kartice [{Type}] (ATR: {Atr}). Greška: {Error}", result.DocumentType, result.Atr ?? "N/A", result.Error ?? "Nepoznato");
            }

            // Failed reads are broadcast too, so clients see the error as well as successes.
            await _webSocketServer.BroadcastCardEventAsync(result);
        };

        // 5. Prevezujemo uklanjanje kartice (CardRemoved event) sa emitovanjem preko WebSocket-a
        _cardReaderService.CardRemoved += async (sender, readerName) =>
        {
            _logger.LogInformation("💳 Kartica uklonjena iz čitača [{Reader}]. Šaljem CARD_REMOVED klijentima...", readerName);
            // The reader name is only logged. The removal broadcast itself carries no reader name.
            await _webSocketServer.BroadcastCardRemovedAsync();
        };

        // Ostavi servis živ dok se ne traži gašenje
        try
        {
            // ExecuteAsync stays alive by polling every second. On shutdown, Delay throws
            // OperationCanceledException, which the empty catch swallows so the stop steps below
            // still run.
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(1000, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }

        // The token passed here is already cancelled, because the loop above exits only on
        // cancellation.
        await _cardReaderService.StopAsync(stoppingToken);
        _webSocketServer.Stop();

        _logger.LogInformation("🛑 EasySmartCardReader pozadinski servis zaustavljen.");
    }
}
