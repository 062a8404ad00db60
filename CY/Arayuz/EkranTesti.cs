using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// --ekran-testi: on a fresh database with the owner and the demo data, draws every screen and saves
/// it as a PNG in the folder; prints one line per failure and "N screens, M failed"; 0 only when all
/// opened. No WPF type in a signature or field: Baslat loads this class without WPF.
/// </summary>
public static class EkranTesti
{
    public static int Calistir(ArayuzSektoru sektor, string klasor)
    {
        int sonuc = 1;
        // WPF needs a single-threaded apartment.
        var kosu = new Thread(() => sonuc = EkranCizici.Kos(sektor, klasor, Console.Out));
        kosu.SetApartmentState(ApartmentState.STA);
        kosu.Start();
        kosu.Join();
        return sonuc;
    }
}

internal static class EkranCizici
{
    private const int Genislik = 1280, EnAzYukseklik = 900, EnFazlaYukseklik = 8000;

    public static int Kos(ArayuzSektoru sektor, string klasor, TextWriter cikti)
    {
        var yol = Path.Combine(Path.GetTempPath(), "cy-ekran-" + Guid.NewGuid().ToString("N") + ".db");
        int toplam = 0, hatali = 0;
        try
        {
            Directory.CreateDirectory(klasor);
            using var app = TestKosucu.Hazirla(sektor, yol);
            var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            wpf.Resources.MergedDictionaries.Add(Tema.Kaynaklar(sektor.Marka.Renk));
            Gezgin.Uygulama = app;
            Gezgin.Surucu = new KaydedenGezgin();

            void Ekran(string ad, Func<Gorunum> ciz)
            {
                toplam++;
                try
                {
                    Kaydet(SayfaKonagi.Birlestir(ciz()), Path.Combine(klasor, DosyaAdi(ad) + ".png"));
                }
                catch (Exception e)
                {
                    hatali++;
                    cikti.WriteLine(ad + ": " + SayfaKonagi.HataMetni(e));
                }
            }

            Gorunum Sayfa(bool rapor, string ad, Dictionary<string, string>? p) =>
                SayfaKonagi.Uret(app, rapor, ad, new SayfaBaglami(p, () => { }));

            Ekran("pano", () => SayfaKonagi.Pano(app, kati: true));
            foreach (var v in app.Sema.Tablolar.Where(v => !string.IsNullOrEmpty(v.Menu) && app.Kimlik.Izin(v.Ad, "oku")))
            {
                Ekran("liste-" + v.Ad, () => new Gorunum(KayitEkranlari.Liste(app, v.Ad, null), v.Baslik));
                if (app.Listele(v.Ad, null, "id ASC", 1).FirstOrDefault() is { } ilk)
                    Ekran("kart-" + v.Ad, () => new Gorunum(KayitEkranlari.Kart(app, v.Ad, ilk.Id), v.Tekil));
                Ekran("form-" + v.Ad, () => new Gorunum(KayitEkranlari.FormIcerigi(app, v.Ad, null, null, null, null), "Yeni " + v.Tekil));
            }
            foreach (var s in app.Sema.Sayfalar) Ekran("sayfa-" + s.Ad, () => Sayfa(false, s.Ad, null));
            foreach (var r in app.Sema.Raporlar) Ekran("rapor-" + r.Ad, () => Sayfa(true, r.Ad, null));
            foreach (var e in sektor.EkranSenaryolari(app))
            {
                var p = Gezgin.MetinSozlugu(e.Parametreler);
                var hedef = e.Hedef.Length > 2 ? e.Hedef[2..] : "";
                Ekran(e.Ad, () => e.Hedef[..Math.Min(2, e.Hedef.Length)] switch
                {
                    "s:" => Sayfa(false, hedef, p),
                    "r:" => Sayfa(true, hedef, p),
                    "t:" => new Gorunum(KayitEkranlari.Liste(app, hedef, p), app.Varlik(hedef).Baslik),
                    _ => throw new InvalidOperationException("Bilinmeyen hedef: " + e.Hedef),
                });
            }
            Ekran("ayarlar", () => new Gorunum(AyarEkranlari.Ayarlar(sektor, app), "Ayarlar"));
            Ekran("kullanicilar", () => new Gorunum(AyarEkranlari.Kullanicilar(app, () => { }), "Kullanıcılar"));
        }
        catch (Exception e)
        {
            // The preparation itself failed (database, demo data, scenarios).
            hatali++;
            cikti.WriteLine("hazırlık: " + SayfaKonagi.HataMetni(e));
        }
        finally
        {
            Gezgin.Surucu = null;
            foreach (var ek in new[] { "", "-wal", "-shm" })
                if (File.Exists(yol + ek)) File.Delete(yol + ek);
        }
        cikti.WriteLine($"{toplam} screens, {hatali} failed");
        return hatali == 0 && toplam > 0 ? 0 : 1;
    }

    /// <summary>Lays the element out 1280 wide on the page background, as tall as it needs (900 at least), and writes a PNG.</summary>
    private static void Kaydet(UIElement oge, string yol)
    {
        var kap = new Border { Child = oge, Width = Genislik, Padding = new Thickness(24) };
        kap.SetResourceReference(Border.BackgroundProperty, "PageBrush");
        kap.Measure(new Size(Genislik, double.PositiveInfinity));
        int yukseklik = (int)Math.Clamp(Math.Ceiling(kap.DesiredSize.Height), EnAzYukseklik, EnFazlaYukseklik);
        kap.Arrange(new Rect(0, 0, Genislik, yukseklik));
        kap.UpdateLayout();
        var resim = new RenderTargetBitmap(Genislik, yukseklik, 96, 96, PixelFormats.Pbgra32);
        resim.Render(kap);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var dosya = File.Create(yol);
        kodlayici.Save(dosya);
    }

    private static string DosyaAdi(string ad) => new(ad.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());

    /// <summary>Records the navigation a screen asks for instead of opening windows; forms are never shown.</summary>
    private sealed class KaydedenGezgin : IGezgin
    {
        public List<string> Cagrilar { get; } = [];
        public void Ac(string tablo, long id) => Cagrilar.Add("ac " + tablo + " " + id);
        public void Liste(string tablo, Dictionary<string, string>? filtre) => Cagrilar.Add("liste " + tablo);
        public void Sayfa(string ad, Dictionary<string, string>? parametreler) => Cagrilar.Add("sayfa " + ad);
        public void Rapor(string ad, Dictionary<string, string>? parametreler) => Cagrilar.Add("rapor " + ad);
        public bool Duzenle(string tablo, long id)
        {
            Cagrilar.Add("duzenle " + tablo + " " + id);
            return false;
        }
        public long? YeniKayit(string tablo, Dictionary<string, string>? onDegerler)
        {
            Cagrilar.Add("yeni " + tablo);
            return null;
        }
    }
}
