// Watches the PC/SC readers and reads ID and vehicle cards; pcsc-lite's DWORD and LONG are nint.
using System.Runtime.InteropServices;
using System.Text;
using EasySmartCardReader.Core.Helpers;
using EasySmartCardReader.Core.Interfaces;
using EasySmartCardReader.Core.Models;

namespace EasySmartCardReader.Core;

public class CardReaderFactory : ICardReaderService
{
    private const string Lib = "winscard";
    /// <summary>
    /// Loaded once per process: winscard.dll on Windows and libpcsclite.so.1 elsewhere. Read also
    /// looks up the PCI exports on this same handle.
    /// </summary>
    private static readonly nint Native = NativeLibrary.Load(OperatingSystem.IsWindows() ? "winscard.dll" : "libpcsclite.so.1");
    /// <summary>
    /// Serializes every PC/SC call on the shared context, because the watch loop and
    /// ReadInsertedCardAsync run on different threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Readers that held a card on the last poll; only the watch loop changes this set.
    /// </summary>
    private readonly HashSet<string> _present = [];
    private nint _context;
    private Task _watch = Task.CompletedTask;
    /// <summary>
    /// The last warning text the watch loop logged, so a failure that repeats on every poll is
    /// logged once.
    /// </summary>
    private string? _problem;

    /// <summary>
    /// Static field initializers run before this body, so Native is already loaded here. The
    /// resolver maps the winscard import name onto that handle and returns 0 for any other name,
    /// which leaves those names to default loading.
    /// </summary>
    static CardReaderFactory() => NativeLibrary.SetDllImportResolver(typeof(CardReaderFactory).Assembly, (name, _, _) => name == Lib ? Native : 0);

    public event EventHandler<string>? CardReading;
    public event EventHandler<CardData>? CardRead;
    public event EventHandler<string>? CardRemoved;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The loop is started but not awaited, so this returns at once; the loop runs until this
        // token is cancelled.
        _watch = WatchAsync(cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes when the watch loop ends, and only cancelling the StartAsync token ends it; the
    /// token passed here is not used.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => _watch;

    public Task<CardData> ReadInsertedCardAsync() => Task.Run(() =>
    {
        try
        {
            // Read returns null for a reader it cannot connect to, and OfType drops those nulls.
            // The first reader that connects supplies the result, even if that result holds an
            // Error. Any exception, such as one from listing readers, becomes the Error text.
            return Readers().Select(Read).OfType<CardData>().FirstOrDefault() ?? new CardData { Error = "Nema kartice ni u jednom čitaču" };
        }
        catch (Exception ex)
        {
            return new CardData { Error = ex.Message };
        }
    });

    private async Task WatchAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(500, ct);
                var readers = Readers();
                // A reader that has vanished is still in _present, so the union gives it a
                // removal. ToList copies the set first because the loop changes _present.
                foreach (var reader in readers.Union(_present).ToList())
                {
                    if (!readers.Contains(reader) || !IsCardIn(reader))
                    {
                        // Remove is true only for a reader marked present, so CardRemoved fires
                        // once per removal and not on every empty poll.
                        if (_present.Remove(reader)) CardRemoved?.Invoke(this, reader);
                    }
                    else if (_present.Add(reader))
                    {
                        CardReading?.Invoke(this, reader);
                        await Task.Delay(AppLog.CardInsertionDelayMs, ct);
                        // If the card is pulled during the delay, Read returns null and no
                        // CardRead fires. The reader stays in _present, so the next poll raises
                        // CardRemoved.
                        if (Read(reader) is { } data) CardRead?.Invoke(this, data);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The old value is read before the assignment, so the old and new messages are
                // compared. The same error on every poll is logged once, and a different message
                // is logged again.
                if (_problem != (_problem = ex.Message)) AppLog.Log(LogLevel.Warning, $"Čitači kartica nisu dostupni: {ex.Message}");
            }
        }
    }

    private string[] Readers()
    {
        lock (_gate)
        {
            if (_context == 0) Check(SCardEstablishContext(2, 0, 0, out _context));
            var names = new byte[4096];
            nint length = names.Length;
            // length goes in as the buffer size and comes back as the bytes used. The data is
            // NUL-separated names ending in an extra NUL, which the split drops.
            Check(SCardListReaders(_context, null, names, ref length));
            return Encoding.UTF8.GetString(names, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private bool IsCardIn(string reader)
    {
        // Share mode 2 is shared access and protocols 3 allows T=0 or T=1. A card counts as
        // present when both connect and disconnect return 0.
        lock (_gate) return SCardConnect(_context, reader, 2, 3, out var card, out _) == 0 && SCardDisconnect(card, 0) == 0;
    }

    private CardData? Read(string reader)
    {
        var data = new CardData();
        lock (_gate)
        {
            // Null means nothing could be connected; callers read that as no card, not as a failed
            // read.
            if (SCardConnect(_context, reader, 2, 3, out var card, out var protocol) != 0) return null;
            try
            {
                var atr = new byte[36];
                // A null name buffer with nameLength 0 asks SCardStatus only for the ATR, and
                // atrLength comes back as the number of bytes written.
                nint atrLength = atr.Length, nameLength = 0;
                Check(SCardStatus(card, null, ref nameLength, out _, out _, atr, ref atrLength));
                data.Atr = Convert.ToHexString(atr, 0, (int)atrLength);
                // Protocol 1 is T=0; any other value uses the T=1 request structure exported by
                // the library.
                var pci = NativeLibrary.GetExport(Native, protocol == 1 ? "g_rgSCardT0Pci" : "g_rgSCardT1Pci");
                ReadCard(data, apdu =>
                {
                    // 258 bytes holds the largest short response: 256 data bytes plus two status
                    // bytes.
                    var response = new byte[258];
                    nint length = response.Length;
                    Check(SCardTransmit(card, pci, apdu, apdu.Length, 0, response, ref length));
                    return response[..(int)length];
                });
            }
            catch (Exception ex)
            {
                // The ATR found before the failure is kept, and the partial result carries this
                // message.
                data.Error = ex.Message;
            }
            finally
            {
                SCardDisconnect(card, 0);
            }
        }
        AppLog.CardRead(reader, data);
        return data;
    }

    private static void ReadCard(CardData data, Func<byte[], byte[]> transmit)
    {
        if (Status(transmit(Convert.FromHexString("00A404000BF381000002534552494401"))) == 0x9000)
        {
            transmit(Convert.FromHexString("00A40800020F0304"));
            // The first four bytes are a header whose bytes 2 and 3 give the body length,
            // little-endian. For example, 10 01 there means 0x0110 = 272 bytes, read from offset
            // 4.
            var header = ReadFile(transmit, 0, 4);
            var b = ReadFile(transmit, 4, header[2] | header[3] << 8);
            var name = new Dictionary<int, string>();
            // The body is a run of records: a 2-byte little-endian tag, a 2-byte little-endian
            // length, then that many UTF-8 bytes. A later duplicate tag overwrites an earlier one.
            // A length running past the end makes GetRange throw, and Read turns that into Error.
            for (int i = 0, n; i + 4 <= b.Count; i += 4 + n)
                name[b[i] | b[i + 1] << 8] = Encoding.UTF8.GetString([.. b.GetRange(i + 4, n = b[i + 2] | b[i + 3] << 8)]);
            (data.DocumentType, data.FullName, data.Success) = ("ID_CARD", $"{name.GetValueOrDefault(1560)} {name.GetValueOrDefault(1559)}", true);
            return;
        }
        // Each AID is sent as a select-by-name command. Last enumerates all three, so every select
        // is sent, but only the last status decides the card type.
        if (new[] { "A0000001510000", "A00000007701080007000000FE00000100", "A00000007701080007000000FE0000ADF2" }
            .Select(aid => Status(transmit([0x00, 0xA4, 0x04, 0x0C, (byte)(aid.Length / 2), .. Convert.FromHexString(aid)]))).Last() != 0x9000)
        {
            data.Error = "Nepoznat tip kartice";
            return;
        }
        // Each file ID 0xD0 plus the loop byte is tried, and every file that selects is read to
        // its end. ??= keeps the first tag-81 value found, though later files are still read.
        foreach (byte x in new[] { 0x01, 0x11, 0x21, 0x31 })
            if (Status(transmit([0x00, 0xA4, 0x02, 0x04, 0x02, 0xD0, x, 0x00])) == 0x9000)
                data.RegNumber ??= FindTag([.. ReadFile(transmit, 0, int.MaxValue)], 0);
        (data.DocumentType, data.Success) = ("VEHICLE_CARD", true);
    }

    private static List<byte> ReadFile(Func<byte[], byte[]> transmit, int offset, int length)
    {
        var file = new List<byte>();
        // r[..^2] strips the status word. A break skips this append, so a failing response adds
        // nothing.
        for (byte[] r; file.Count < length; file.AddRange(r[..^2]))
        {
            var at = offset + file.Count;
            r = transmit([0x00, 0xB0, (byte)(at >> 8), (byte)at, (byte)Math.Min(0xFE, length - file.Count)]);
            if (Status(r) != 0x9000) break;
            // A full 254-byte chunk comes back as 256 bytes with status; anything shorter fixes
            // length at what is held after this chunk, so the loop ends. Example with int.MaxValue
            // and a 300-byte file: 254 bytes come first, then 46 bytes set length to 300.
            if (r.Length < 0x100) length = file.Count + r.Length - 2;
        }
        return file;
    }

    // The first BER-TLV value tagged 81.
    private static string? FindTag(byte[] b, int i, int end = -1)
    {
        for (end = end < 0 ? b.Length : end; i < end;)
        {
            // first keeps the class and constructed bits. If its low five bits are all set, later
            // bytes join the tag while their bit 8 is set, so multi-byte tags never equal 0x81.
            int first = b[i], tag = b[i++];
            if ((first & 0x1F) == 0x1F)
                do tag = tag << 8 | b[i]; while ((b[i++] & 0x80) != 0);
            int length = b[i++];
            // A length byte above 0x80 gives, in its low bits, the count of big-endian length
            // bytes that follow; for example, 82 01 2C means 300.
            if (length > 0x80)
                for (int n = length & 0x7F, k = length = 0; k < n; k++) length = length << 8 | b[i++];
            if (tag == 0x81) return Encoding.UTF8.GetString(b, i, length);
            // A constructed value (bit 0x20) is searched within its own bounds before it is
            // skipped. For example, 30 05 81 03 41 42 43 returns the inner three bytes. Malformed
            // data throws an index error, which Read catches.
            if ((first & 0x20) != 0 && FindTag(b, i, i + length) is { } value) return value;
            i += length;
        }
        return null;
    }

    /// <summary>
    /// SW1 is the high byte, so 90 00 gives 0x9000; a reply shorter than two bytes throws.
    /// </summary>
    private static int Status(byte[] r) => r[^2] << 8 | r[^1];

    private static void Check(int rc)
    {
        if (rc != 0) throw new InvalidOperationException($"PC/SC greška 0x{rc:X8}");
    }

    [DllImport(Lib)] private static extern int SCardEstablishContext(nint scope, nint reserved1, nint reserved2, out nint context);
    [DllImport(Lib)] private static extern int SCardListReaders(nint context, string? groups, byte[]? readers, ref nint length);
    [DllImport(Lib)] private static extern int SCardConnect(nint context, string reader, nint shareMode, nint protocols, out nint card, out nint protocol);
    [DllImport(Lib)] private static extern int SCardStatus(nint card, byte[]? reader, ref nint readerLength, out nint state, out nint protocol, byte[] atr, ref nint atrLength);
    [DllImport(Lib)] private static extern int SCardTransmit(nint card, nint sendPci, byte[] send, nint sendLength, nint receivePci, byte[] receive, ref nint receiveLength);
    [DllImport(Lib)] private static extern int SCardDisconnect(nint card, nint disposition);
}
