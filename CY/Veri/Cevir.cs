/*
 * Converts loosely typed values (text, numbers, booleans, dates) into text, whole numbers,
 * decimals and dates, always reading numbers with the invariant culture. Ondalik is the shared
 * number reader. Tam falls back to it when whole-number parsing fails, and Bos uses it to test
 * numeric zero. SayisalMi repeats its comma rule to tell whether text would parse. Tarih passes
 * non-DateTime input through Metin first, then tries a fixed list of exact formats.
 */
using System.Globalization;

namespace CY.Veri;

/// <summary>Değer dönüşümleri. Sayılar kültürden bağımsız, tarihler 'yyyy-MM-dd[ HH:mm:ss]' metnidir.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Metin writes dates in the first or third format, so Tarih can read back whatever Metin
    /// produces.
    /// </summary>
    private static readonly string[] TarihBicimleri =
        ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy"];

    /// <summary>True for null, blank text, "0", numeric zero and false: empty flags and references.</summary>
    public static bool Bos(object? x) => x switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s) || s.Trim() == "0",
        bool b => !b,
        _ when SayiMi(x) => Ondalik(x) == 0m,
        _ => false,
    };

    /// <summary>True only for null or blank text; a reading of 0 is a value.</summary>
    public static bool NullVeyaBos(object? x) => x is null || x is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// The format with optional digits drops trailing zeros: 2.50m gives "2.5" and 3.0 gives "3".
    /// Booleans become "1" and "0" so that Bos and Tam read them back.
    /// </summary>
    public static string Metin(object? x) => x switch
    {
        null => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        decimal d => d.ToString("0.############################", Inv),
        double d => ((decimal)d).ToString("0.############################", Inv),
        float f => ((decimal)f).ToString("0.############################", Inv),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? string.Empty,
    };

    /// <summary>
    /// For "12.7", long.TryParse fails and Ondalik gives 12.7m. The cast then truncates toward
    /// zero, giving 12; "-12.7" gives -12.
    /// </summary>
    public static long Tam(object? x) => x switch
    {
        null => 0L,
        long l => l,
        int i => i,
        bool b => b ? 1L : 0L,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) ? l : (long)Ondalik(s),
        _ => (long)Ondalik(x),
    };

    public static decimal Ondalik(object? x)
    {
        switch (x)
        {
            case null: return 0m;
            case decimal d: return d;
            case double d: return (decimal)d;
            case float f: return (decimal)f;
            case bool b: return b ? 1m : 0m;
            case string s:
                s = s.Trim();
                // A Turkish decimal comma is accepted when no point is present.
                if (s.Contains(',') && !s.Contains('.')) s = s.Replace(',', '.');
                // Text that does not parse yields 0 instead of throwing; "1,5" becomes "1.5" and
                // then 1.5m.
                return decimal.TryParse(s, NumberStyles.Number, Inv, out var sonuc) ? sonuc : 0m;
            case IConvertible c: return c.ToDecimal(Inv);
            default: return 0m;
        }
    }

    public static bool SayisalMi(object? x)
    {
        if (SayiMi(x)) return true;
        if (x is not string s) return false;
        s = s.Trim();
        if (s.Contains(',') && !s.Contains('.')) s = s.Replace(',', '.');
        // With the same comma rule as Ondalik, true here means Ondalik returns the parsed value
        // and not its 0 fallback.
        return s.Length > 0 && decimal.TryParse(s, NumberStyles.Number, Inv, out _);
    }

    public static DateTime? Tarih(object? x)
    {
        if (x is DateTime t) return t;
        var metin = Metin(x).Trim();
        if (metin.Length == 0) return null;
        // Any other layout, such as a time with no date, gives null; a parsed result has
        // DateTimeKind.Unspecified.
        return DateTime.TryParseExact(metin, TarihBicimleri, Inv, DateTimeStyles.None, out var sonuc) ? sonuc : null;
    }

    private static bool SayiMi(object? x) => x is long or int or short or byte or decimal or double or float or ulong or uint;
}
