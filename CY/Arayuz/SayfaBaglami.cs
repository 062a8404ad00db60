using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir sayfanın ya da raporun açıldığı bağlam: parametreleri ve yeniden çizme isteği.</summary>
public sealed class SayfaBaglami
{
    public SayfaBaglami(IEnumerable<KeyValuePair<string, string>>? parametreler = null, Action? yenile = null)
    {
        if (parametreler is not null)
            foreach (var (ad, deger) in parametreler) Parametreler[ad] = deger;
        YenileIstegi = yenile;
    }

    public Dictionary<string, string> Parametreler { get; } = new(StringComparer.Ordinal);

    /// <summary>What Yenile runs; the shell redraws the page with the current parameters.</summary>
    public Action? YenileIstegi { get; set; }

    /// <summary>The parameter's value; null when it was not given.</summary>
    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var deger) ? deger : null;

    public void Yenile() => YenileIstegi?.Invoke();
}

/// <summary>Kayıt değişikliği duyurusu: açık listeler ve kartlar kendini tazeler.</summary>
public static class KayitIslemleri
{
    /// <summary>(tablo, id); id 0 means any record of the table.</summary>
    public static event Action<string, long>? Degisti;

    public static void Duyur(string tablo, long id = 0) => Degisti?.Invoke(tablo, id);
}

/// <summary>Ekran testinin açtığı bir ekran: hedef "s:sayfa" (sayfa), "r:rapor" ya da "t:tablo".</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler = null);

/// <summary>Ürünün kimliği: ad, dosya adlarında kullanılan ASCII ad, giriş ekranı metinleri.</summary>
public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#1f2937";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>Welcome panel lines as "icon|text".</summary>
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>Kabuğun çalıştırdığı sektör: marka, ilk kurulum metinleri ve ekran testi senaryoları.</summary>
public abstract class ArayuzSektoru : Sektor
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string SektorSatiri => Marka.Sektor;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "Demo Firma";

    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}
