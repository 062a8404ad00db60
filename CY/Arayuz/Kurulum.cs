/*
 * Builds the two modal WPF windows shown before the main shell: the first-run setup form and the
 * login form. Each returns true only when its handler has set the dialog result to true. In setup,
 * Olustur validates the form, then in one database transaction creates and logs in the owner
 * account, runs the sector's demo loaders when asked, and writes the firm name. On any exception
 * it logs out and shows the message in a hidden error border. Both windows use the shared Pencere,
 * SifreAlani and AcikYazi helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>The first-run window (firm and owner account, optional demo data) and the login window.</summary>
internal static class Kurulum
{
    /// <summary>First run: creates the firm setting and the owner (yonetici), logs in, loads the demo when asked. True when done.</summary>
    public static bool IlkKurulum(ArayuzSektoru sektor, Uygulama app)
    {
        var m = sektor.Marka;
        var firma = Ui.Metin(sektor.FirmaEtiketi + " adı", null, sektor.FirmaOrnegi, bosOlamaz: true);
        var ad = Ui.Metin("Adınız soyadınız", bosOlamaz: true);
        var eposta = Ui.Metin("E-posta", bosOlamaz: true);
        var (sifreAlani, sifre) = SifreAlani("Şifre");
        var (tekrarAlani, tekrar) = SifreAlani("Şifre (tekrar)");
        var demo = Ui.OnayKutusu("Demo verisiyle başla");
        // Checking the box puts the demo firm name in the field; unchecking clears it only while
        // it still equals that name, so a name the user typed survives toggling.
        demo.Checked += (_, _) => firma.Deger = sektor.DemoFirmaAdi;
        demo.Unchecked += (_, _) => { if (firma.Deger == sektor.DemoFirmaAdi) firma.Deger = ""; };
        // Stays collapsed until a failure; each failure replaces its Child with the newest
        // message.
        var hata = new Border { Visibility = Visibility.Collapsed };
        var pencere = Pencere(m.Ad + " — ilk kurulum", 1000, 680);

        void Olustur()
        {
            try
            {
                var firmaAdi = (firma.Deger ?? "").Trim();
                // A whitespace-only name is empty after Trim; throwing Hata sends control to the
                // catch below, which shows the text.
                if (firmaAdi.Length == 0) throw new Hata(sektor.FirmaEtiketi + " adı girilmelidir.");
                // Only equality is checked here, so two empty passwords pass this line.
                if (sifre.Password != tekrar.Password) throw new Hata("Şifreler aynı değil.");
                // The wait cursor is cleared in finally on success and failure alike.
                Mouse.OverrideCursor = Cursors.Wait;
                // One transaction: a failure leaves no user, setting or demo record behind.
                app.Db.Islem(() =>
                {
                    app.Kimlik.OturumAc(app.KullaniciOlustur(ad.Deger ?? "", eposta.Deger ?? "", sifre.Password, "yonetici"));
                    if (demo.Deger)
                        foreach (var yukle in app.Davranis.DemoYukleyiciler) yukle(app);
                    // Written after the demo, which sets its own firm name: the name typed here wins.
                    app.AyarYaz("firma_adi", firmaAdi);
                });
                // Setting DialogResult closes the window and makes ShowDialog below return true.
                pencere.DialogResult = true;
            }
            catch (Exception e)
            {
                // A failure after OturumAc would otherwise leave a session open for a user whose
                // transaction did not complete.
                app.Kimlik.OturumKapat();
                // HataMetni gives a Hata's message alone and any other exception prefixed by its
                // type name.
                hata.Child = Ui.Uyari(SayfaKonagi.HataMetni(e), "hata");
                hata.Visibility = Visibility.Visible;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        var baslat = Ui.Buton("Başla", "ana", "onay", Olustur);
        // IsDefault lets Enter in any field run Olustur.
        baslat.IsDefault = true;
        baslat.HorizontalAlignment = HorizontalAlignment.Left;
        var form = Ui.Dikey(14,
            Ui.Dikey(4, Ui.Yazi("Hoş geldiniz", boyut: 22, kalin: true), Ui.Ipucu("İşletmenizi ve yönetici hesabınızı oluşturun.")),
            Ui.Form([(firma, AlanGenisligi.Tam), (ad, AlanGenisligi.Tam), (eposta, AlanGenisligi.Tam), (sifreAlani, AlanGenisligi.Yarim), (tekrarAlani, AlanGenisligi.Yarim)]),
            demo, hata, baslat);

        var karsilama = Ui.Dikey(12, AcikYazi(m.Ad, 28, true), AcikYazi(sektor.SektorSatiri, 13, false));
        var baslik = AcikYazi(sektor.GirisBasligi, 18, true);
        baslik.Margin = new Thickness(0, 20, 0, 8);
        karsilama.Children.Add(baslik);
        foreach (var satir in m.GirisMaddeleri)
        {
            // "icon|text": the icon's glyph, or a mark for an icon the kit does not know.
            var (ikon, metin) = satir.Split('|', 2) is [var i, var t] ? (i, t) : ("", satir);
            karsilama.Children.Add(Ui.Yatay(10, AcikYazi(Ui.Simge(ikon) ?? "✓", 14, true), AcikYazi(metin, 13.5, false)));
        }
        var slogan = AcikYazi(m.Slogan, 12, false);
        slogan.Margin = new Thickness(0, 20, 0, 0);
        slogan.Opacity = 0.8;
        karsilama.Children.Add(slogan);
        var sol = new Border { Child = karsilama, Padding = new Thickness(40) };
        sol.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

        var izgara = new Grid();
        // Star widths 5:6 give the brand panel 5/11 of the width and the scrollable form the rest.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
        // CanContentScroll = false makes the form scroll by pixels, not by whole child items.
        var sag = new ScrollViewer { Content = new Border { Child = form, Padding = new Thickness(40) }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, CanContentScroll = false };
        Grid.SetColumn(sag, 1);
        izgara.Children.Add(sol);
        izgara.Children.Add(sag);
        pencere.Content = izgara;
        // Focus is requested on Loaded, once the box is part of the shown window.
        pencere.Loaded += (_, _) => firma.Kutu.Focus();
        return pencere.ShowDialog() == true;
    }

    /// <summary>Login by e-mail or user name and password. True when a user logged in.</summary>
    public static bool Giris(ArayuzSektoru sektor, Uygulama app)
    {
        var kimlik = Ui.Metin("E-posta ya da kullanıcı adı");
        var (sifreAlani, sifre) = SifreAlani("Şifre");
        var hata = new Border { Visibility = Visibility.Collapsed };
        var pencere = Pencere(sektor.Marka.Ad + " — giriş", 440, 460);

        void GirisYap()
        {
            // Empty input is passed on as ""; whether it matches a user is left to Kimlik.Giris.
            if (app.Kimlik.Giris(kimlik.Deger ?? "", sifre.Password))
            {
                pencere.DialogResult = true;
                return;
            }
            hata.Child = Ui.Uyari("E-posta / kullanıcı adı ya da şifre hatalı.", "hata");
            hata.Visibility = Visibility.Visible;
            // Only the password is cleared and refocused, so the typed identifier stays for
            // another try.
            sifre.Clear();
            sifre.Focus();
        }

        var giris = Ui.Buton("Giriş", "ana", tikla: GirisYap);
        giris.IsDefault = true;
        // Shows the firm name saved by setup under the brand; an empty line when the setting is
        // absent.
        var ust = Ui.Dikey(2, Ui.Yazi(sektor.Marka.Ad, boyut: 24, kalin: true), Ui.Yazi(app.Ayar("firma_adi") ?? "", muted: true));
        var kart = Ui.Kart(Ui.Dikey(14, ust, kimlik, sifreAlani, hata, giris));
        kart.Margin = new Thickness(32);
        kart.VerticalAlignment = VerticalAlignment.Center;
        pencere.Content = kart;
        pencere.Loaded += (_, _) => kimlik.Kutu.Focus();
        return pencere.ShowDialog() == true;
    }

    /// <summary>A labelled password box.</summary>
    public static (FrameworkElement Alan, PasswordBox Kutu) SifreAlani(string etiket)
    {
        var kutu = new PasswordBox { Padding = new Thickness(4, 3, 4, 3) };
        var e = Ui.Yazi(etiket, muted: true, boyut: 12);
        e.Margin = new Thickness(0, 0, 0, 4);
        var alan = new StackPanel();
        alan.Children.Add(e);
        alan.Children.Add(kutu);
        return (alan, kutu);
    }

    /// <summary>
    /// Every window here opens centred on screen and takes PageBrush by resource reference, so it
    /// follows the theme's dictionary.
    /// </summary>
    private static Window Pencere(string baslik, double genislik, double yukseklik)
    {
        var w = new Window { Title = baslik, Width = genislik, Height = yukseklik, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        w.SetResourceReference(Control.BackgroundProperty, "PageBrush");
        return w;
    }

    // Text on the brand colour.
    private static TextBlock AcikYazi(string metin, double boyut, bool kalin)
    {
        // Wrapping text in OnAccentBrush, readable on the AccentBrush background of the welcome
        // panel.
        var t = Ui.Yazi(metin, boyut: boyut, kalin: kalin, atlam: true);
        t.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
        return t;
    }
}
