using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Makes printed documents: the firm's header and the documents registered for records.</summary>
public static class BelgeServisi
{
    /// <summary>
    /// A writer with the firm's header (settings firma_*), the title, subtitle and date.
    /// All given text is plain and printed as written.
    /// </summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, Kayit? kayit, DateTime tarih)
    {
        string Ayar(string anahtar) => BelgeBicim.Kacis(Cevir.Metin(app.Ayar(anahtar, "")).Trim());
        static string Etiketli(string etiket, string deger) => deger.Length > 0 ? etiket + deger : "";
        string[] iletisim = [Etiketli("Tel: ", Ayar("firma_telefon")), Etiketli("E-posta: ", Ayar("firma_eposta"))];
        string[] firmaSatirlari = [Ayar("firma_adres"), string.Join(" · ", iletisim.Where(s => s.Length > 0)), Etiketli("Vergi dairesi: ", Ayar("firma_vergi_dairesi"))];
        List<string> bilgiler = ["Tarih: " + Tr.TarihBicim(tarih)];
        return new BelgeYazici(Ayar("firma_adi"), [.. firmaSatirlari.Where(s => s.Length > 0)], BelgeBicim.Kacis(baslik),
            altBaslik is null ? null : BelgeBicim.Kacis(altBaslik), bilgiler);
    }

    /// <summary>A table whose number columns (sayir) are right-aligned.</summary>
    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IReadOnlyList<IReadOnlyList<string>> satirlar, IReadOnlyCollection<int> sayir) =>
        b.Tablo(basliklar, satirlar, sağaYaslı: sayir);

    /// <summary>
    /// The record's registered document (ArayuzUzantilari.BelgeYaz), titled from the table's
    /// schema. A Hata when the table has no such document, the record is missing or the
    /// document's condition (BelgeKosulu) refuses it.
    /// </summary>
    public static BelgeYazici KayitBelgesi(Uygulama app, string tablo, long id, string belge)
    {
        var varlik = app.Varlik(tablo);
        var tanim = varlik.Belgeler.FirstOrDefault(b => b.Ad == belge);
        if (tanim is null || !app.Davranis.Belgeler.TryGetValue(belge, out var yaz))
            throw new Hata(varlik.Tekil + " için \"" + belge + "\" belgesi tanımlı değil.");
        var kayit = app.Bul(tablo, id) ?? throw new Hata(varlik.Tekil + " bulunamadı (#" + id + ").");
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
            throw new Hata(tanim.Baslik + " bu kaydın durumunda hazırlanamaz.");
        var yazici = Yazici(app, tanim.Baslik, app.GorunumAdi(tablo, id), kayit, Saat.Bugun);
        yaz(yazici, kayit, app);
        return yazici;
    }
}
