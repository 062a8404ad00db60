using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What a screen shows: its body, the title line and the header actions.</summary>
internal sealed record Gorunum(UIElement Govde, string Baslik, IReadOnlyList<UIElement> Aksiyonlar)
{
    public Gorunum(UIElement govde, string baslik) : this(govde, baslik, []) { }
}

/// <summary>Draws the sector's pages and reports, and the dashboard.</summary>
internal static class SayfaKonagi
{
    /// <summary>The schema's title of a page or report; its name when the schema lacks it.</summary>
    public static string Baslik(Uygulama app, bool rapor, string ad) =>
        (rapor ? app.Sema.Raporlar : app.Sema.Sayfalar).FirstOrDefault(s => s.Ad == ad)?.Baslik ?? ad;

    /// <summary>
    /// Draws a page or report with the context's parameters. The result is a UIElement or a
    /// SayfaIcerigi (its title, when given, replaces the schema's). Exceptions pass on.
    /// </summary>
    public static Gorunum Uret(Uygulama app, bool rapor, string ad, SayfaBaglami b)
    {
        var kayitli = rapor ? app.Davranis.Raporlar : app.Davranis.Sayfalar;
        if (!kayitli.TryGetValue(ad, out var ciz)) throw new Hata((rapor ? "Rapor" : "Sayfa") + " tanımlı değil: " + ad);
        var baslik = Baslik(app, rapor, ad);
        return ciz(app, b) switch
        {
            SayfaIcerigi s => new Gorunum(s.Govde, string.IsNullOrEmpty(s.Baslik) ? baslik : s.Baslik, [.. s.Aksiyonlar]),
            UIElement u => new Gorunum(u, baslik),
            var x => throw new InvalidOperationException(ad + " bir görünüm döndürmedi: " + (x?.GetType().Name ?? "null")),
        };
    }

    /// <summary>As Uret, but a Hata is shown as a message on the page.</summary>
    public static Gorunum Ciz(Uygulama app, bool rapor, string ad, SayfaBaglami b)
    {
        try
        {
            return Uret(app, rapor, ad, b);
        }
        catch (Hata e)
        {
            return new Gorunum(Ui.Uyari(e.Message, "hata"), Baslik(app, rapor, ad));
        }
    }

    /// <summary>
    /// The dashboard: a greeting, then the sector's panels (PanoOzel) in order, each in a card.
    /// A failing panel shows its message in its card; with kati it throws instead (screen test).
    /// </summary>
    public static Gorunum Pano(Uygulama app, bool kati = false)
    {
        var saat = Saat.Simdi.Hour;
        var selam = saat < 12 ? "Günaydın" : saat < 18 ? "İyi günler" : "İyi akşamlar";
        var ad = app.Kimlik.Kullanici?.Metin("ad") ?? "";
        var govde = Ui.Dikey(16, Ui.Dikey(2, Ui.Yazi(selam + (ad.Length > 0 ? ", " + ad : "") + ".", boyut: 17, kalin: true),
            Ui.Yazi(Tr.TarihUzun(Tr.Bugun(), true), muted: true)));
        foreach (var (sira, panel) in app.Davranis.PanoPanelleri)
        {
            UIElement icerik;
            try
            {
                icerik = panel(app) as UIElement ?? throw new InvalidOperationException("Pano paneli " + sira + " bir görünüm döndürmedi.");
            }
            catch (Exception e) when (!kati)
            {
                icerik = Ui.Uyari(HataMetni(e), "hata");
            }
            govde.Children.Add(Ui.Kart(icerik));
        }
        return new Gorunum(govde, "Ana sayfa");
    }

    /// <summary>The title line, the actions and the body in one element (the screen test's picture).</summary>
    public static UIElement Birlestir(Gorunum g)
    {
        var ust = new DockPanel();
        var aksiyonlar = Ui.Yatay(8, [.. g.Aksiyonlar]);
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        ust.Children.Add(aksiyonlar);
        ust.Children.Add(Ui.Yazi(g.Baslik, boyut: 20, kalin: true));
        return Ui.Dikey(16, ust, g.Govde);
    }

    /// <summary>A rule's message as written; any other failure with its type.</summary>
    public static string HataMetni(Exception e) => e is Hata ? e.Message : e.GetType().Name + ": " + e.Message;
}
