using System.Collections;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>The shell's navigator behind Gezgin: opens records, lists, forms, pages and reports.</summary>
public interface IGezgin
{
    void Ac(string tablo, long id);
    void Liste(string tablo, Dictionary<string, string>? filtre);
    void Sayfa(string ad, Dictionary<string, string>? parametreler);
    void Rapor(string ad, Dictionary<string, string>? parametreler);
    bool Duzenle(string tablo, long id);
    long? YeniKayit(string tablo, Dictionary<string, string>? onDegerler);
}

/// <summary>
/// Sayfaların gezinme cephesi. Kabuk Surucu'yu takar; sürücü yokken (başsız çalışmada) gezinme
/// çağrıları bir şey yapmaz. Parametreler anonim nesne ya da sözlük olarak verilir.
/// </summary>
public static class Gezgin
{
    public static IGezgin? Surucu { get; set; }

    /// <summary>The running program, for printing documents.</summary>
    public static Uygulama? Uygulama { get; set; }

    public static void Ac(string tablo, long id) => Surucu?.Ac(tablo, id);

    /// <summary>The table's list with a filter, e.g. new { durum = "taslak" }.</summary>
    public static void Liste(string tablo, object? filtre = null) => Surucu?.Liste(tablo, MetinSozlugu(filtre));

    public static void Sayfa(string ad, object? parametreler = null) => Surucu?.Sayfa(ad, MetinSozlugu(parametreler));

    public static void Rapor(string ad, object? parametreler = null) => Surucu?.Rapor(ad, MetinSozlugu(parametreler));

    /// <summary>Opens the record's edit form; true when it was saved.</summary>
    public static bool Duzenle(string tablo, long id) => Surucu?.Duzenle(tablo, id) ?? false;

    /// <summary>Opens a new-record form with prefilled values; the new id, or null when cancelled.</summary>
    public static long? YeniKayit(string tablo, object? onDegerler = null) => Surucu?.YeniKayit(tablo, MetinSozlugu(onDegerler));

    /// <summary>Makes the record's registered document as a PDF in the export folder and opens it.</summary>
    public static void Yazdir(string tablo, long id, string belge)
    {
        if (Uygulama is not { } app) return;
        try
        {
            var yazici = BelgeServisi.KayitBelgesi(app, tablo, id, belge);
            DisaAktar.Pdf(app, yazici, belge + "-" + app.GorunumAdi(tablo, id).Replace('/', '-'));
        }
        catch (Hata e)
        {
            app.Bildir("hata", e.Message);
        }
    }

    /// <summary>An anonymous object's (or a dictionary's) values as text; null for null.</summary>
    public static Dictionary<string, string>? MetinSozlugu(object? nesne)
    {
        if (nesne is null) return null;
        var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
        if (nesne is IDictionary sozluk)
        {
            foreach (DictionaryEntry g in sozluk) sonuc[Cevir.Metin(g.Key)] = Cevir.Metin(g.Value);
            return sonuc;
        }
        foreach (var ozellik in nesne.GetType().GetProperties())
            sonuc[ozellik.Name] = Cevir.Metin(ozellik.GetValue(nesne));
        return sonuc;
    }
}
