using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>The settings screen (firm and sector settings) and the users screen (yonetici only).</summary>
internal static class AyarEkranlari
{
    private static readonly (string Anahtar, string Etiket)[] FirmaAyarlari =
        [("firma_adi", "adı"), ("firma_telefon", "Telefon"), ("firma_eposta", "E-posta"), ("firma_adres", "Adres"), ("firma_vergi_dairesi", "Vergi dairesi")];

    /// <summary>
    /// The firm's settings (firma_*) and the schema's sector settings (stored as "sektor_" + name; an
    /// empty one shows its default as a placeholder). Only yonetici and teknik_sorumlu may save.
    /// </summary>
    public static UIElement Ayarlar(ArayuzSektoru sektor, Uygulama app)
    {
        bool yetkili = app.Kimlik.RolIzinli("teknik_sorumlu");
        var okuyucular = new List<(string Anahtar, Alan? Alan, Func<string> Oku)>();

        var firmaAlanlari = new List<(UIElement, AlanGenisligi)>();
        foreach (var (anahtar, etiket) in FirmaAyarlari)
        {
            var m = Ui.Metin(anahtar == "firma_adi" ? sektor.FirmaEtiketi + " " + etiket : etiket, app.Ayar(anahtar));
            m.IsEnabled = yetkili;
            firmaAlanlari.Add((m, anahtar is "firma_adi" or "firma_adres" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
            okuyucular.Add((anahtar, null, () => (m.Deger ?? "").Trim()));
        }

        var sektorAlanlari = new List<(UIElement, AlanGenisligi)>();
        foreach (var a in app.Sema.Ayarlar)
        {
            var deger = app.Ayar("sektor_" + a.Ad) ?? "";
            var varsayilan = Cevir.Metin(a.VarsayilanDeger());
            FrameworkElement oge;
            Func<string> oku;
            if (a.Tur == "bayrak")
            {
                var k = Ui.OnayKutusu(a.Etiket, !Cevir.Bos(deger.Length > 0 ? deger : varsayilan));
                (oge, oku) = (k, () => k.Deger ? "1" : "0");
            }
            else if (a.Tur == "secim" && a.Secenekler is { } secenekler)
            {
                var s = Ui.Secim(a.Etiket, secenekler.Select(x => new SecimOgesi(x.Key, x.Value)), deger.Length > 0 ? deger : varsayilan, "—");
                (oge, oku) = (s, () => s.SeciliDeger ?? "");
            }
            else
            {
                var m = Ui.Metin(a.Etiket, deger, varsayilan);
                if (a.Tur == "uzun_metin")
                {
                    m.Kutu.AcceptsReturn = true;
                    m.Kutu.TextWrapping = TextWrapping.Wrap;
                    m.Kutu.MinHeight = 72;
                    m.Kutu.VerticalContentAlignment = VerticalAlignment.Top;
                }
                (oge, oku) = (m, () => (m.Deger ?? "").Trim());
            }
            oge.IsEnabled = yetkili;
            sektorAlanlari.Add((oge, a.Tur is "uzun_metin" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
            okuyucular.Add(("sektor_" + a.Ad, a, oku));
        }

        void Kaydet()
        {
            try
            {
                var yazilacak = new List<(string, string)>();
                foreach (var (anahtar, alan, oku) in okuyucular)
                {
                    var deger = oku();
                    // Numbers are stored invariant (a decimal comma is accepted); empty keeps the default.
                    if (alan is { SayiMi: true } && deger.Length > 0)
                    {
                        if (!Cevir.SayisalMi(deger)) throw new Hata(alan.Etiket + ": sayı girilmelidir.");
                        deger = alan.Tur is "ondalik" or "para" ? Cevir.Metin(Cevir.Ondalik(deger)) : Cevir.Metin(Cevir.Tam(deger));
                    }
                    yazilacak.Add((anahtar, deger));
                }
                app.Db.Islem(() =>
                {
                    foreach (var (anahtar, deger) in yazilacak) app.AyarYaz(anahtar, deger);
                });
                app.Bildir("basari", "Ayarlar kaydedildi.");
                KayitIslemleri.Duyur("ayar");
            }
            catch (Hata e)
            {
                app.Bildir("hata", e.Message);
            }
        }

        var govde = Ui.Dikey(16, Ui.Kart(Ui.Form(firmaAlanlari), sektor.FirmaEtiketi + " bilgileri"));
        if (sektorAlanlari.Count > 0) govde.Children.Add(Ui.Kart(Ui.Form(sektorAlanlari), "Sektör ayarları"));
        if (yetkili)
        {
            var kaydet = Ui.Buton("Kaydet", "ana", "onay", Kaydet);
            kaydet.HorizontalAlignment = HorizontalAlignment.Left;
            govde.Children.Add(kaydet);
        }
        else govde.Children.Insert(0, Ui.Uyari("Ayarları yalnız yönetici ve teknik sorumlu değiştirebilir.", "bilgi"));
        return govde;
    }

    /// <summary>
    /// The users: list, editing of role, active flag and password, and a new user. A yonetici cannot
    /// deactivate himself or leave the yonetici role. yenile draws the screen again.
    /// </summary>
    public static UIElement Kullanicilar(Uygulama app, Action yenile)
    {
        var roller = app.Sema.Roller.Select(r => new SecimOgesi(r.Ad, r.Etiket)).ToList();
        string RolEtiketi(string rol) => app.Sema.Roller.FirstOrDefault(r => r.Ad == rol)?.Etiket ?? rol;
        var kullanicilar = app.Db.Satirlar("SELECT `id`, `ad`, `eposta`, `kullanici_adi`, `rol`, `aktif` FROM `sistem_kullanici` ORDER BY `ad`");
        var duzenleme = new Border { Visibility = Visibility.Collapsed };
        var tablo = Ui.Tablo(["Ad", "E-posta", "Kullanıcı adı", "Rol", "Durum"],
            kullanicilar.Select(k => new object?[]
            {
                k.Metin("ad"), k.Metin("eposta"), k.Metin("kullanici_adi"), RolEtiketi(k.Metin("rol")),
                Cevir.Bos(k["aktif"]) ? Ui.Rozet("Pasif", "gri", true) : Ui.Rozet("Aktif", "yesil", true),
            }),
            onClick: i =>
            {
                duzenleme.Child = Duzenleyici(app, kullanicilar[i], roller, yenile);
                duzenleme.Visibility = Visibility.Visible;
            }, emptyText: "Kullanıcı yok.");

        var ad = Ui.Metin("Ad soyad", bosOlamaz: true);
        var eposta = Ui.Metin("E-posta", bosOlamaz: true);
        var telefon = Ui.Metin("Telefon");
        var rol = Ui.Secim("Rol", roller, null, "Rol seçin");
        var (sifreAlani, sifre) = Kurulum.SifreAlani("Şifre");
        var ekle = Ui.Buton("Kullanıcı ekle", "ana", "ekle", () =>
        {
            try
            {
                var secilen = rol.SeciliDeger ?? throw new Hata("Rol seçilmelidir.");
                app.KullaniciOlustur(ad.Deger ?? "", eposta.Deger ?? "", sifre.Password, secilen, string.IsNullOrWhiteSpace(telefon.Deger) ? null : telefon.Deger.Trim());
                app.Bildir("basari", (ad.Deger ?? "").Trim() + " eklendi.");
                yenile();
            }
            catch (Hata e)
            {
                app.Bildir("hata", e.Message);
            }
        });
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        var yeni = Ui.Dikey(12, Ui.Form([(ad, AlanGenisligi.Yarim), (eposta, AlanGenisligi.Yarim), (telefon, AlanGenisligi.Yarim), (rol, AlanGenisligi.Yarim), (sifreAlani, AlanGenisligi.Yarim)]), ekle);
        return Ui.Dikey(16, Ui.Kart(Ui.Dikey(8, Ui.Ipucu("Düzenlemek için bir kullanıcıya tıklayın."), tablo), "Kullanıcılar"), duzenleme, Ui.Kart(yeni, "Yeni kullanıcı"));
    }

    private static UIElement Duzenleyici(Uygulama app, Kayit k, List<SecimOgesi> roller, Action yenile)
    {
        bool kendisi = k.Id == app.Kimlik.Kullanici?.Id;
        var rol = Ui.Secim("Rol", roller, k.Metin("rol"));
        var aktif = Ui.OnayKutusu("Aktif", !Cevir.Bos(k["aktif"]));
        rol.IsEnabled = aktif.IsEnabled = !kendisi;
        var (sifreAlani, sifre) = Kurulum.SifreAlani("Yeni şifre (boş bırakılırsa değişmez)");
        var kaydet = Ui.Buton("Kaydet", "ana", "onay", () =>
        {
            try
            {
                var yeniRol = rol.SeciliDeger ?? k.Metin("rol");
                if (kendisi && (yeniRol != "yonetici" || !aktif.Deger))
                    throw new Hata("Kendi hesabınızı pasifleştiremez, yönetici rolünden çıkaramazsınız.");
                var degerler = new Kayit { ["rol"] = yeniRol, ["aktif"] = aktif.Deger ? 1 : 0, ["guncelleme"] = Tr.Simdi() };
                if (sifre.Password.Length > 0) degerler["sifre"] = Kimlik.SifreOzeti(sifre.Password);
                app.Db.Guncelle("sistem_kullanici", degerler, k.Id);
                app.Bildir("basari", k.Metin("ad") + " güncellendi.");
                yenile();
            }
            catch (Hata e)
            {
                app.Bildir("hata", e.Message);
            }
        });
        kaydet.HorizontalAlignment = HorizontalAlignment.Left;
        var govde = Ui.Dikey(12, Ui.Form([(rol, AlanGenisligi.Yarim), (sifreAlani, AlanGenisligi.Yarim)]), aktif, kaydet);
        if (kendisi) govde.Children.Insert(0, Ui.Ipucu("Kendi rolünüzü ve aktifliğinizi değiştiremezsiniz; şifrenizi değiştirebilirsiniz."));
        return Ui.Kart(govde, k.Metin("ad") + " — " + k.Metin("eposta"));
    }
}
