using System.IO;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Writes exports (CSV for Excel, PDF) into the export folder, tells the path and opens the file.</summary>
public static class DisaAktar
{
    private static string? klasor;

    /// <summary>The export folder; the shell sets Documents/&lt;Marka.AsciiAd&gt;. Unset: Documents/CY.</summary>
    public static string Klasor
    {
        get => klasor ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CY");
        set => klasor = value;
    }

    /// <summary>
    /// A CSV that Excel opens: UTF-8 with BOM, ';' between fields, CRLF lines, a field quoted
    /// when it holds ';', '"', a line break or edge spaces. Values are written as given
    /// (numbers invariant, formatted text unchanged). Returns the path.
    /// </summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var metin = new StringBuilder();
        metin.Append(string.Join(';', basliklar.Select(Alan))).Append("\r\n");
        foreach (var satir in satirlar)
            metin.Append(string.Join(';', satir.Select(d => Alan(Cevir.Metin(d))))).Append("\r\n");
        var yol = Yaz(dosyaAdi, ".csv", [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(metin.ToString())]);
        app.Bildir("basari", baslik + " dışa aktarıldı: " + yol);
        Ileti.Baglanti(yol);
        return yol;
    }

    /// <summary>The document as a PDF file. Returns the path.</summary>
    public static string Pdf(Uygulama app, BelgeYazici yazici, string dosyaAdi)
    {
        var yol = Yaz(dosyaAdi, ".pdf", yazici.Pdf());
        app.Bildir("basari", "PDF kaydedildi: " + yol);
        Ileti.Baglanti(yol);
        return yol;
    }

    private static string Alan(string deger) =>
        deger.IndexOfAny([';', '"', '\r', '\n']) >= 0 || deger.Trim().Length != deger.Length
            ? "\"" + deger.Replace("\"", "\"\"") + "\""
            : deger;

    /// <summary>Writes a new file: the name made file-safe, " (2)", " (3)" … when it exists.</summary>
    private static string Yaz(string dosyaAdi, string uzanti, byte[] icerik)
    {
        var ad = new string(dosyaAdi.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '-' : c).ToArray()).Trim().TrimEnd('.');
        if (ad.Length == 0) ad = "belge";
        try
        {
            Directory.CreateDirectory(Klasor);
            var yol = Path.Combine(Klasor, ad + uzanti);
            for (var n = 2; File.Exists(yol); n++) yol = Path.Combine(Klasor, ad + " (" + n + ")" + uzanti);
            File.WriteAllBytes(yol, icerik);
            return yol;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new Hata("Dosya yazılamadı (" + Klasor + "): " + e.Message);
        }
    }
}
