// Watches the card readers and reads the cards put in.
using EasySmartCardReader.Core.Models;

namespace EasySmartCardReader.Core.Interfaces;

public interface ICardReaderService
{
    event EventHandler<string>? CardReading;
    event EventHandler<CardData>? CardRead;
    event EventHandler<string>? CardRemoved;
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task<CardData> ReadInsertedCardAsync();
}
