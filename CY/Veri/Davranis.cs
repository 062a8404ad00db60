using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Bir sektör modülü: davranışlarını (kurallar, sayfalar, belgeler, demo, testler) kaydeder.</summary>
public abstract class Sektor
{
    public abstract void Davranislar(Davranis d);
}

/// <summary>
/// Sektörün kayıt ettiği davranışlar; her biri onu kullanan parçanın okuyacağı yerde tutulur.
/// Arayüz üreten kayıtlar object döndürür: kabuk onları UIElement ya da SayfaIcerigi olarak kullanır.
/// </summary>
public sealed class Davranis
{
    public List<(string Tablo, string Alan, Func<Kayit, Uygulama, object?> Hesap)> SanalAlanlar { get; } = [];
    public Dictionary<string, List<Func<Uygulama, Kosul?>>> ListeKosullari { get; } = [];
    public Dictionary<string, List<Func<Kayit, Uygulama, object>>> DetayEkleri { get; } = [];
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = [];
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = [];
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = [];
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = [];
    public Dictionary<(string Tablo, int Sira), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = [];
    public SortedDictionary<int, Func<Uygulama, object>> PanoPanelleri { get; } = [];
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = [];
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = [];
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = [];
    /// <summary>Registered documents (ArayuzUzantilari.BelgeYaz), keyed by name.</summary>
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = [];
    public List<Action<Uygulama>> DemoYukleyiciler { get; } = [];
    public List<(string Ad, Action<Uygulama> Calistir)> Testler { get; } = [];

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesap) => SanalAlanlar.Add((tablo, alan, hesap));

    /// <summary>Narrows the table's list screen; null from the producer means no narrowing.</summary>
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> kosul) => Ekle(ListeKosullari, tablo, kosul);

    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> bolum) => Ekle(DetayEkleri, tablo, bolum);

    /// <summary>Row tint for the list: kirmizi, sari, mavi, gri … or null.</summary>
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[tablo] = renk;

    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> kanca) => Ekle(KaydetOnceler, tablo, kanca);

    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => Ekle(KaydetSonralar, tablo, kanca);

    public void SilOnce(string tablo, Action<Kayit, Uygulama> kanca) => Ekle(SilOnceler, tablo, kanca);

    /// <summary>When the table's action number <paramref name="sira"/> is offered for a record.</summary>
    public void IslemKosulu(string tablo, int sira, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(tablo, sira)] = kosul;

    public void PanoOzel(int sira, Func<Uygulama, object> panel) => PanoPanelleri[sira] = panel;

    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Raporlar[ad] = ciz;

    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Sayfalar[ad] = ciz;

    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[belge] = kosul;

    public void Demo(Action<Uygulama> yukle) => DemoYukleyiciler.Add(yukle);

    public void Test(string ad, Action<Uygulama> test) => Testler.Add((ad, test));

    private static void Ekle<T>(Dictionary<string, List<T>> sozluk, string tablo, T oge)
    {
        if (!sozluk.TryGetValue(tablo, out var liste)) sozluk[tablo] = liste = [];
        liste.Add(oge);
    }
}
