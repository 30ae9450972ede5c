// The jobs, run as the README says.
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using EasySmartCardReader.Core.Helpers;
using EasySmartCardReader.Core.Models;
using Microsoft.Extensions.Logging;
using Xunit;

namespace EasySmartCardReader.Tests;

public class ServiceTests : IDisposable
{
    /// <summary>
    /// The stubs folder is found four levels above the test output folder.
    /// </summary>
    private static readonly string Bin = AppContext.BaseDirectory, Stubs = Bin + "../../../../stubs/";
    private readonly List<Process> _started = [];

    /// <summary>
    /// Each test starts with no .log files in the output folder, so log checks see only its own
    /// files.
    /// </summary>
    public ServiceTests() => Directory.GetFiles(Bin, "*.log").ToList().ForEach(File.Delete);

    /// <summary>
    /// Every process the test started is killed afterwards, whether it passed or failed.
    /// </summary>
    public void Dispose() => _started.ForEach(p => p.Kill());

    private Process Start(string file, string args, int port = 0)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, WorkingDirectory = Bin })!;
        _started.Add(p);
        // Waits until something listens on the port; port 0 means no wait.
        Until(() => port == 0 || IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port));
        return p;
    }

    private static void Until(Func<bool> ok)
    {
        // Polls every 100 ms for at most 150 tries, about 15 seconds, then fails if the condition
        // is still false.
        for (var i = 0; i < 150 && !ok(); i++) Thread.Sleep(100);
        Assert.True(ok());
    }

    private static async Task<string> Next(WebSocket ws, string field = "type")
    {
        var buffer = new byte[8192];
        var r = await ws.ReceiveAsync(buffer, new CancellationTokenSource(15000).Token);
        var message = JsonDocument.Parse(buffer.AsMemory(0, r.Count)).RootElement;
        // The field is looked up inside data when the message has data, so fullName comes from
        // CARD_DATA and type from the other messages.
        return (message.TryGetProperty("data", out var data) ? data : message).GetProperty(field).ToString();
    }

    private static Task ReRead(WebSocket ws) => ws.SendAsync("{\"type\":\"REREAD\"}"u8.ToArray(), WebSocketMessageType.Text, true, default);

    [Fact]
    public async Task ServiceSendsCardsToEveryClientAndStopsOnCtrlC()
    {
        Start("python3", Stubs + "license_server.py 18761", 18761);
        var dir = Directory.CreateTempSubdirectory().FullName;
        // 9.9.9 is newer than the service version, so the service downloads up.sh and runs it, and
        // the script creates ran.
        File.WriteAllText(dir + "/version.json", "{\"version\":\"9.9.9\",\"url\":\"up.sh\"}");
        File.WriteAllText(dir + "/up.sh", $"#!/bin/sh\ntouch {dir}/ran\n");
        Start("python3", $"-m http.server 18762 -d {dir}", 18762);
        var service = Start("dotnet", "EasySmartCardReader.Service.dll --LicenseServerUrl=http://127.0.0.1:18761 --UpdateCheckUrl=http://127.0.0.1:18762/version.json", 9111);
        // Output is read from the start so the service never blocks on a full pipe; the task
        // finishes when the service exits.
        var output = service.StandardOutput.ReadToEndAsync();
        ClientWebSocket a = new(), b = new();
        foreach (var ws in new[] { a, b }) await ws.ConnectAsync(new Uri("ws://localhost:9111/"), default);
        // Ш takes two UTF-8 bytes, so the 130 extra letters alone make 260 bytes, more than one
        // 254-byte read chunk.
        var card = Start("python3", Stubs + "virtual_card.py id Љубица Џонић" + new string('Ш', 130));
        foreach (var ws in new[] { a, b })
        {
            Assert.Equal("CARD_READING", await Next(ws));
            // Both clients receive both messages, with the name in Latin.
            Assert.Equal("Ljubica Džonić" + new string('Š', 130), await Next(ws, "fullName"));
        }
        await ReRead(a);
        Assert.Equal("ID_CARD", await Next(a, "documentType"));
        card.Kill();
        Assert.Equal("CARD_REMOVED", await Next(a));
        await ReRead(a);
        // With no card left, REREAD returns the no-card error result.
        Assert.Equal("Nema kartice ni u jednom čitaču", await Next(a, "error"));
        foreach (var (args, field, value) in new[] { ("vehicle BG123AB", "regNumber", "BG123AB"), ("other", "error", "Nepoznat tip kartice") })
        {
            card = Start("python3", Stubs + "virtual_card.py " + args);
            Assert.Equal("CARD_READING", await Next(a));
            Assert.Equal(value, await Next(a, field));
            card.Kill();
            Assert.Equal("CARD_REMOVED", await Next(a));
        }
        Until(() => File.Exists(dir + "/ran"));
        // SIGINT plays the role of Ctrl+C; the service must then print its stop message and exit
        // with code 0.
        Process.Start("kill", $"-INT {service.Id}").WaitForExit();
        // The service prints the unlicensed fallback: tier none and 0 days.
        Assert.Contains("[Unlicensed] (none) | Preostalo dana: 0", await output);
        Assert.Contains("servis zaustavljen", await output);
        service.WaitForExit();
        Assert.Equal(0, service.ExitCode);
        Assert.True(File.Exists(Bin + "app.log"));
    }

    [Fact]
    public void NoLogFileWhenLoggingIsOff()
    {
        // With EnableLogging off, no file may appear, even though the other switches keep their
        // true defaults.
        AppLog.RefreshFromSettings(new AppSettingsModel { EnableLogging = false });
        AppLog.Log(LogLevel.Warning, "warning");
        AppLog.CardRead("reader", new CardData());
        Assert.Empty(Directory.GetFiles(Bin, "*.log"));
    }
}
