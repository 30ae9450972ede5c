/*
 * Builds and runs the generic host so the same program can run as a Windows service named
 * EasySmartCardReader or under systemd. It registers one shared WebSocket server on port 9111 and
 * one card reader service, and Worker receives both.
 */
using EasySmartCardReader.Core;
using EasySmartCardReader.Core.Interfaces;
using EasySmartCardReader.Core.WebSocket;
using EasySmartCardReader.Core.Helpers;

namespace EasySmartCardReader.Service;

class Program
{
    static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Podešavanja za Windows Servis
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "EasySmartCardReader";
        });

        // Podešavanja za Linux Systemd Daemon
        builder.Services.AddSystemd();

        // Registracija osnovnih servisa za očitavanje i WebSocket
        builder.Services.AddSingleton(sp => new CardWebSocketServer(9111));
        builder.Services.AddSingleton<ICardReaderService, CardReaderFactory>();

        // Registracija Background Worker-a
        builder.Services.AddHostedService<Worker>();

        var host = builder.Build();
        // Run blocks until the host shuts down, and shutdown cancels the token that
        // Worker.ExecuteAsync receives.
        host.Run();
    }
}
