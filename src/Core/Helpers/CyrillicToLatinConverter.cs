// Turns a read result's Serbian Cyrillic into Serbian Latin.
using EasySmartCardReader.Core.Models;

namespace EasySmartCardReader.Core.Helpers;

public static class CyrillicToLatinConverter
{
    /// <summary>
    /// Parallel tables: the i-th capital here maps to the i-th Latin string, 30 of each.
    /// </summary>
    private const string Cyrillic = "АБВГДЂЕЖЗИЈКЛЉМНЊОПРСТЋУФХЦЧЏШ";
    private static readonly string[] Latin = "A B V G D Đ E Ž Z I J K L Lj M N Nj O P R S T Ć U F H C Č Dž Š".Split(' ');

    /// <summary>
    /// With conversion off, the same instance is returned; otherwise a copy is made with only the
    /// three text fields changed.
    /// </summary>
    public static CardData TransliterateCardResult(CardData data, bool convertToLatin) => !convertToLatin ? data
        : data with { FullName = ToLatin(data.FullName), RegNumber = ToLatin(data.RegNumber), Error = ToLatin(data.Error) };

    private static string? ToLatin(string? text) => text == null ? null : string.Concat(text.Select(c =>
        Cyrillic.IndexOf(char.ToUpperInvariant(c)) is var i && i < 0 ? c.ToString() : char.IsUpper(c) ? Latin[i] : Latin[i].ToLowerInvariant()));
}
