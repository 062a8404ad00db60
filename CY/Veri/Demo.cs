using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Demo verisi üreticileri (using static CY.Veri.Demo): rastgele sayı, telefon, e-posta, geçerli VKN ve TCKN.</summary>
public static class Demo
{
    public static long Sayi(long min, long max) => Random.Shared.NextInt64(min, max + 1);

    public static string Telefon() => "05" + Sayi(30, 59).ToString(CultureInfo.InvariantCulture) + " " + Sayi(100, 999).ToString(CultureInfo.InvariantCulture)
                                      + " " + Sayi(10, 99).ToString(CultureInfo.InvariantCulture) + " " + Sayi(10, 99).ToString(CultureInfo.InvariantCulture);

    /// <summary>An address from the person's name in ASCII, e.g. "Serkan Tunç" gives "serkan.tunc@ornek.com.tr".</summary>
    public static string Eposta(string ad)
    {
        var sb = new StringBuilder();
        foreach (var c in Tr.TrKucuk(ad).Normalize(NormalizationForm.FormD))
        {
            char h = c == 'ı' ? 'i' : c;
            if (char.IsAsciiLetterOrDigit(h)) sb.Append(h);
            else if (h == ' ' && sb.Length > 0 && sb[^1] != '.') sb.Append('.');
        }
        return sb.ToString().Trim('.') + "@ornek.com.tr";
    }

    /// <summary>A 10-digit tax number with a valid check digit.</summary>
    public static string Vkn()
    {
        var d = Enumerable.Range(0, 9).Select(_ => (int)Sayi(0, 9)).ToArray();
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int kaydirilmis = (d[i] + 9 - i) % 10;
            int v = kaydirilmis * (1 << (9 - i)) % 9;
            if (kaydirilmis != 0 && v == 0) v = 9;
            toplam += v;
        }
        return string.Concat(d) + ((10 - toplam % 10) % 10).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>An 11-digit national id number with valid check digits.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = (int)Sayi(1, 9);
        for (int i = 1; i < 9; i++) d[i] = (int)Sayi(0, 9);
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        d[9] = ((tek * 7 - cift) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }
}
