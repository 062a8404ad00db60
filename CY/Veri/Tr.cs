using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Uygulamanın saati.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Türkçe kültür yardımcıları: büyük/küçük harf, tarih, para, sayı, telefon ve yazıyla tutar.</summary>
public static class Tr
{
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");

    public static string TrBuyuk(string? s) => (s ?? string.Empty).ToUpper(Kultur);

    public static string TrKucuk(string? s) => (s ?? string.Empty).ToLower(Kultur);

    /// <summary>ISO day of week: Monday 1 … Sunday 7.</summary>
    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Adds n days, weeks, months or years; a date-only input gives a date-only result. Empty for no date.</summary>
    public static string TarihEkle(object? tarih, int n, string birim = "day")
    {
        var t = Cevir.Tarih(tarih);
        if (t is null) return string.Empty;
        var sonuc = birim switch
        {
            "week" => t.Value.AddDays(7 * n),
            "month" => t.Value.AddMonths(n),
            "year" => t.Value.AddYears(n),
            _ => t.Value.AddDays(n),
        };
        return sonuc.ToString(Cevir.Metin(tarih).Trim().Length <= 10 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>Whole days from a to b (b later gives a positive number); 0 when either is missing.</summary>
    public static int GunFarki(object? a, object? b)
    {
        var ta = Cevir.Tarih(a);
        var tb = Cevir.Tarih(b);
        return ta is null || tb is null ? 0 : (tb.Value.Date - ta.Value.Date).Days;
    }

    public static string TarihBicim(object? tarih) =>
        Cevir.Tarih(tarih) is { } t ? t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : Cevir.Metin(tarih);

    public static string TarihSaatBicim(object? tarih)
    {
        if (Cevir.Tarih(tarih) is not { } t) return Cevir.Metin(tarih);
        return t.ToString(Cevir.Metin(tarih).Trim().Length <= 10 ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Long Turkish date, e.g. "14 Aralık 2026" (with the day name when asked).</summary>
    public static string TarihUzun(string tarih, bool gunAdi) =>
        Cevir.Tarih(tarih) is { } t ? t.ToString(gunAdi ? "d MMMM yyyy dddd" : "d MMMM yyyy", Kultur) : tarih;

    public static string ParaBicim(object? tutar, string sembol = "₺")
    {
        var metin = Cevir.Ondalik(tutar).ToString("#,##0.00", Kultur);
        return sembol.Length > 0 ? metin + " " + sembol : metin;
    }

    /// <summary>Number in tr-TR form with at most <paramref name="basamak"/> decimals, trailing zeros dropped; "" for no value.</summary>
    public static string SayiKisa(object? sayi, int basamak = 4)
    {
        if (Cevir.NullVeyaBos(sayi) || !Cevir.SayisalMi(sayi)) return Cevir.Metin(sayi);
        var deger = Math.Round(Cevir.Ondalik(sayi), basamak, MidpointRounding.AwayFromZero);
        return deger.ToString("#,##0." + new string('#', basamak), Kultur);
    }

    public static string Kisalt(string? s, int uzunluk)
    {
        s ??= string.Empty;
        return s.Length <= uzunluk ? s : s[..Math.Max(0, uzunluk - 1)] + "…";
    }

    /// <summary>Turkish phone layout "0532 418 22 10"; anything that is not a Turkish number stays as written.</summary>
    public static string TelefonBicim(string? tel)
    {
        var no = TelefonUluslararasi(tel);
        if (no.Length != 12 || !no.StartsWith("90", StringComparison.Ordinal)) return (tel ?? string.Empty).Trim();
        return "0" + no[2..5] + " " + no[5..8] + " " + no[8..10] + " " + no[10..12];
    }

    /// <summary>Digits in international form: "0532 418 22 10" gives "905324182210".</summary>
    public static string TelefonUluslararasi(string? tel)
    {
        var rakamlar = new string((tel ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (rakamlar.Length == 11 && rakamlar[0] == '0') return "9" + rakamlar;
        if (rakamlar.Length == 10) return "90" + rakamlar;
        return rakamlar;
    }

    private static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    private static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    private static readonly string[] Basamaklar = ["", "bin", "milyon", "milyar", "trilyon"];

    /// <summary>Amount in Turkish words, e.g. 1250.30 gives "bin iki yüz elli Türk lirası otuz kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        long lira = (long)Math.Floor(tutar);
        int kurus = (int)((tutar - lira) * 100m);
        var metin = (lira == 0 ? "sıfır" : SayiYaziyla(lira)) + " Türk lirası";
        return kurus > 0 ? metin + " " + SayiYaziyla(kurus) + " kuruş" : metin;
    }

    private static string SayiYaziyla(long sayi)
    {
        var parcalar = new List<string>();
        for (int basamak = 0; sayi > 0 && basamak < Basamaklar.Length; basamak++, sayi /= 1000)
        {
            int uclu = (int)(sayi % 1000);
            if (uclu == 0) continue;
            var sb = new StringBuilder();
            int yuz = uclu / 100, on = uclu / 10 % 10, bir = uclu % 10;
            if (yuz > 0) sb.Append(yuz > 1 ? Birler[yuz] + " yüz " : "yüz ");
            if (on > 0) sb.Append(Onlar[on]).Append(' ');
            // "bin" is said alone, never "bir bin".
            if (bir > 0 && !(basamak == 1 && uclu == 1)) sb.Append(Birler[bir]).Append(' ');
            if (basamak > 0) sb.Append(Basamaklar[basamak]);
            parcalar.Insert(0, sb.ToString().Trim());
        }
        return string.Join(" ", parcalar);
    }
}
