/*
 * Builds WPF display fragments for record cards (customer, instrument, work order, service
 * record), a due-date strip, a conversion funnel and a resource panel. Each public method reads
 * fields from a Kayit or queries through Uygulama, then assembles elements with calls on Ui. Money
 * figures appear only when Dv.ParaGorur(app) is true, and navigation buttons only when
 * app.Kimlik.RolIzinli allows the role. Clicks go through Gezgin.Sayfa or Gezgin.Ac. Every method
 * builds fresh elements on each call, and the only shared state is the invariant culture field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Veri.Cevir;

namespace DamgaVakti;

/// <summary>Damga Vakti görsel özetleri (kart bölümleri, vade şeridi, huni, kaynak paneli).</summary>
public static class DvArayuz
{
    /// <summary>
    /// Most integer-to-text conversions here pass this culture, so their output doesn't depend on
    /// the thread culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Muayene durumu rozeti (Dv.DurumRengi eşlemesiyle, anahtar-renk).</summary>
    public static UIElement MuayeneRozeti(string durum) =>
        string.IsNullOrEmpty(durum) ? Ui.Yazi("—", muted: true, atlam: true) : Ui.Rozet(Dv.DurumAdi(durum), Dv.DurumRengi(durum), true);

    /// <summary>Yoğun kartlardaki birincil değer için tipografi rolü (koyu, 400 değil).</summary>
    public static TextBlock Kalin(string metin) => Ui.Yazi(metin, kalin: true, boyut: 12.8);

    /// <summary>
    /// Runs islem and returns true if it finishes normally. A DogrulamaHatasi reports all its
    /// Hatalar values joined by spaces, and any other Hata reports its Message, both through
    /// app.Bildir with "hata"; either case returns false. Other exception types propagate to the
    /// caller.
    /// </summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (DogrulamaHatasi d) { app.Bildir("hata", string.Join(" ", d.Hatalar.Values)); }
        catch (Hata e) { app.Bildir("hata", e.Message); }
        return false;
    }

    /// <summary>
    /// Private alias over Ui.ZenginYazi; within this class only Huni uses it, for its mixed summary
    /// line.
    /// </summary>
    private static TextBlock Paragraf(params object[] parcalar) => Ui.ZenginYazi(parcalar);

    /// <summary>Müşteri kartının özet bölümü.</summary>
    public static UIElement MusteriOzeti(Kayit k, Uygulama app)
    {
        // yaklasan drives both the shown count and the colour: any positive value turns the tile
        // orange, and zero keeps it green.
        long yaklasan = k.Tam("yaklasan_alet");
        var istatler = new List<UIElement>
        {
            Ui.Istatistik("Takip edilen alet", k.Tam("alet_sayisi").ToString(Inv), "terazi", "mavi"),
            Ui.Istatistik("Yaklaşan / gecikmiş", yaklasan.ToString(Inv), "takvim", yaklasan > 0 ? "turuncu" : "yesil"),
        };
        // The balance tile is added only when Dv.ParaGorur(app) is true, so the grid holds three
        // or four tiles.
        if (Dv.ParaGorur(app))
        {
            decimal bakiye = k.Ondalik("bakiye");
            // A positive balance shows red and zero or negative shows green; the hint states the
            // balance is completed work orders minus collections.
            istatler.Add(Ui.Istatistik("Cari bakiye", Tr.ParaBicim(bakiye), "para",
                bakiye > 0 ? "kirmizi" : "yesil", "Tamamlanan iş emirleri − tahsilatlar"));
        }
        // Fetches at most one reminder for this customer, newest gonderim_zamani first.
        // FirstOrDefault yields null when none exists, and the next tile then shows a dash with no
        // hint.
        var son = app.Listele("hatirlatma", new Kosul { ["musteri_id"] = k.Id }, "gonderim_zamani DESC", 1).FirstOrDefault();
        istatler.Add(Ui.Istatistik("Son temas", son != null ? Tr.TarihBicim(son["gonderim_zamani"]) : "—", "mesaj", "mor",
            son != null ? app.Goster("hatirlatma", "sonuc", son["sonuc"]) : null));

        // Precedence: a set ticari_ileti_ret wins even for a merchant or a consenting customer.
        // Otherwise tacir_mi or ticari_ileti_onay makes the customer sendable, and with neither
        // the badge is yellow.
        UIElement ticari = !Bos(k["ticari_ileti_ret"]) ? Ui.Rozet("Ticari ileti: ret", "kirmizi", true)
            : (!Bos(k["tacir_mi"]) || !Bos(k["ticari_ileti_onay"]) ? Ui.Rozet("Ticari ileti gönderilebilir", "yesil", true)
                : Ui.Rozet("Ticari ileti onayı yok", "sari", true));
        var altSatir = Ui.Yatay(8, ticari);
        // The radar shortcut is shown only to the ofis or teknik_sorumlu roles.
        if (app.Kimlik.RolIzinli(new[] { "ofis", "teknik_sorumlu" }))
        {
            // The id is copied to a local so the click lambda captures the value rather than k.
            long mid = k.Id;
            altSatir.Children.Add(Ui.Buton("Vade radarında aç", "ikincil", "hedef",
                () => Gezgin.Sayfa("vade-radari", new { v = "musteri", id = mid })));
        }
        return Ui.Bolum("Özet", Ui.Dikey(10,
            Ui.Izgara(istatler, 2), altSatir));
    }

    /// <summary>Alet kartının özet bölümü (pompa: tabanca tablosu dahil).</summary>
    public static UIElement AletOzeti(Kayit k, Uygulama app)
    {
        // A null kalan_gun stays null, so the hint omits the "(N gün)" part instead of showing 0.
        long? kalan = k["kalan_gun"] != null ? k.Tam("kalan_gun") : null;
        string durum = k.Metin("muayene_durumu");
        string vade = k.Metin("sonraki_muayene_tarihi");
        string servis = k.Metin("son_servis_tarihi");
        string yil = k.Metin("son_damga_yili");
        // The status label comes from Dv.MuayeneDurum, with a dash for unknown codes. The hint
        // reads e.g. "Sonraki: <date> (12 gün)", or "Vade bilinmiyor" when the due date is empty.
        var istatler = new List<UIElement>
        {
            Ui.Istatistik("Muayene durumu", Dv.MuayeneDurum.GetValueOrDefault(durum, "—"), "takvim", Dv.DurumRengi(durum),
                vade.Length > 0 ? "Sonraki: " + Tr.TarihBicim(vade) + (kalan.HasValue ? " (" + kalan.Value.ToString(Inv) + " gün)" : "") : "Vade bilinmiyor"),
            Ui.Istatistik("Mevcut mühür", Bos(k["mevcut_muhur_no"]) ? "—" : k.Metin("mevcut_muhur_no"), "kilit", "mor",
                servis.Length > 0 ? "Son servis: " + Tr.TarihBicim(servis) : null),
            Ui.Istatistik("Son damga yılı", yil.Length > 0 ? yil : "—", "sertifika", "mavi", Bos(k["vade_dogrulandi"]) ? "Vade doğrulanmamış" : "Vade doğrulandı"),
        };
        var govde = Ui.Dikey(10, Ui.Izgara(istatler, 2));

        // Only pump records list nozzles: child olcu_aleti rows whose ust_alet_id is this record,
        // ordered by tabanca_no.
        if (k.Metin("kayit_tipi") == "pompa")
        {
            var tabancalar = app.Listele("olcu_aleti", new Kosul { ["ust_alet_id"] = k.Id }, "tabanca_no ASC");
            // Cells follow the seven headers in order; a null tabanca_no becomes an empty string
            // instead of going through Tam.
            var satirlar = tabancalar.Select(t => new object[]
            {
                t.Metin("alet_no"), t["tabanca_no"] == null ? "" : t.Tam("tabanca_no").ToString(Inv), app.Goster("olcu_aleti", "urun_turu", t["urun_turu"]),
                t.Metin("seri_no"), Tr.TarihBicim(t["sonraki_muayene_tarihi"]), MuayeneRozeti(t.Metin("muayene_durumu")),
                t.Metin("mevcut_muhur_no"),
            }).ToList();
            // The row click opens a nozzle card by index into tabancalar, so satirlar must keep
            // the same order and length as tabancalar.
            govde.Children.Add(Ui.Tablo(new[] { (TabloSutunu)"Tabanca", "No", "Ürün", "Seri no", "Sonraki muayene", "Durum", "Mühür" },
                satirlar, null, i => Gezgin.Ac("olcu_aleti", tabancalar[i].Id), "Bu pompaya bağlı tabanca kartı yok.", true, null, true));
        }

        // Mühür kırılan işlem sonrası: başvuru son tarihi uyarısı.
        if (!Bos(k["basvuru_son_tarih"]) && durum == "tamir_sonrasi")
            govde.Children.Add(Ui.Uyari("Mühür kırılan işlem sonrası muayene başvurusu en geç "
                + Tr.TarihBicim(k["basvuru_son_tarih"]) + " tarihinde yapılmalı (Muayene › Başvuru masası).",
                Tr.GunFarki(Tr.Bugun(), k["basvuru_son_tarih"]) <= 5 ? "hata" : "uyari"));

        // All instrument content sits in one section, with the pump table and deadline warning
        // appended only when they apply.
        return Ui.Bolum("Muayene ve mühür", govde);
    }

    /// <summary>İş emri kartındaki saha özeti.</summary>
    public static UIElement IsEmriSaha(Kayit k, Uygulama app)
    {
        var kart = Ui.Dikey(10);
        // The warranty banner appears only when kalan_is_gunu is present. Three or fewer remaining
        // business days, including zero or negative, escalate it from "bilgi" to "hata".
        if (k["kalan_is_gunu"] != null)
        {
            long kalan = k.Tam("kalan_is_gunu");
            kart.Children.Add(Ui.Uyari("Garanti kapsamı: azami teslim " + Tr.TarihBicim(k["azami_bitis"])
                + " — kalan " + kalan.ToString(Inv) + " iş günü.", kalan <= 3 ? "hata" : "bilgi"));
        }
        // Loads all service records of this work order. uygun counts only those whose genel_sonuc
        // is exactly "uygun", so records with other or empty results count toward the total only.
        var servisler = app.Listele("servis_kaydi", new Kosul { ["is_emri_id"] = k.Id }, "islem_tarihi ASC");
        int uygun = servisler.Count(s => s.Metin("genel_sonuc") == "uygun");
        var ozet = Ui.Yatay(8,
            Ui.Rozet(servisler.Count.ToString(Inv) + " servis kaydı", "mavi", true),
            Ui.Rozet(uygun.ToString(Inv) + " alet uygun", "yesil", true));
        kart.Children.Add(ozet);
        // The field-form button needs one of three roles and a status of acik, planlandi or
        // sahada; any other status hides it.
        if (app.Kimlik.RolIzinli(new[] { "teknisyen", "teknik_sorumlu", "ofis" })
            && k.Metin("durum") is "acik" or "planlandi" or "sahada")
        {
            long iid = k.Id;
            var buton = Ui.Buton("Saha formu", "ana", "alet", () => Gezgin.Sayfa("saha-formu", new { v = "is_emri", id = iid }));
            // Keeps the button at its natural width instead of the default horizontal stretch.
            buton.HorizontalAlignment = HorizontalAlignment.Left;
            kart.Children.Add(buton);
        }
        return Ui.Bolum("Saha", kart);
    }

    /// <summary>Servis kaydı kartındaki ölçüm değerlendirmesi özeti.</summary>
    public static UIElement ServisDegerlendirme(Kayit k, Uygulama app)
    {
        // The result comes from Dv.Degerlendir over this record's line items. Any Sonuc other than
        // uygun or uygun_degil, including null, falls to the default branch and shows "Ölçüm
        // eksik" in yellow.
        var deg = Dv.Degerlendir(app.Kalemler("servis_kaydi", k.Id));
        string sonuc, renk;
        switch (deg.Sonuc)
        {
            case "uygun": sonuc = "Uygun"; renk = "yesil"; break;
            case "uygun_degil": sonuc = "Uygun değil"; renk = "kirmizi"; break;
            default: sonuc = "Ölçüm eksik"; renk = "sari"; break;
        }
        // A non-empty etalon_yeterli counts as adequate; the tile's hint names the one-third rule.
        bool etalonYeterli = !Bos(k["etalon_yeterli"]);
        // The missing count is appended only when positive: Olculen 8 and Eksik 2 read "8 nokta
        // ölçüldü, 2 eksik". Repeatability shows a dash without TekrarFark, and its colour depends
        // only on TekrarUygun.
        var istatler = new List<UIElement>
        {
            Ui.Istatistik("Genel sonuç", sonuc, "hedef", renk,
                deg.Olculen.ToString(Inv) + " nokta ölçüldü" + (deg.Eksik > 0 ? ", " + deg.Eksik.ToString(Inv) + " eksik" : "")),
            Ui.Istatistik("Tekrarlanabilirlik", deg.TekrarFark.HasValue ? Tr.SayiKisa(deg.TekrarFark, 4) : "—",
                "yenile", deg.TekrarUygun ? "mavi" : "kirmizi", "max(E) − min(E)"),
            Ui.Istatistik("Etalon", etalonYeterli ? "Yeterli" : "Yetersiz", "sertifika",
                etalonYeterli ? "yesil" : "turuncu", "1/3 kuralı"),
        };
        var govde = Ui.Dikey(10, Ui.Izgara(istatler, 2));
        if (!Bos(k["muhur_uyusmazligi"]))
            govde.Children.Add(Ui.Uyari("Mühür uyuşmazlığı: sökülen mühür (" + k.Metin("eski_muhur_no")
                + ") alet kartındaki mühürle aynı değil. Başka bir müdahale olmuş olabilir; mühür kullanım defterinde işaretlidir.", "uyari"));
        // Unlike AletOzeti, this deadline note does not depend on the status and is always at
        // "bilgi" level.
        if (!Bos(k["basvuru_son_tarih"]))
            govde.Children.Add(Ui.Uyari("Mühür kırılan işlem: alet en geç " + Tr.TarihBicim(k["basvuru_son_tarih"])
                + " tarihine kadar muayeneye sunulmalı.", "bilgi"));
        return Ui.Bolum("Ölçüm değerlendirmesi", govde);
    }

    /// <summary>Vade şeridi: her kutu o dönem vadesi dolan alet adedi (yetkiliye beklenen ciro da).
    /// Tıklanınca Vade radarı o aralıkla açılır.</summary>
    public static UIElement Serit(Uygulama app)
    {
        // Both permission flags are read once, before the loop, and applied to every box.
        bool para = Dv.ParaGorur(app);
        bool radar = app.Kimlik.RolIzinli(new[] { "ofis", "teknik_sorumlu" });
        var dizi = new WrapPanel { Orientation = Orientation.Horizontal };
        // One box per value of Dv.VadeSeridi(app), in the dictionary's enumeration order.
        foreach (var kutu in Dv.VadeSeridi(app).Values)
        {
            var icerik = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var sayi = Ui.Yazi(kutu.Adet.ToString(Inv), boyut: 19, kalin: true);
            sayi.HorizontalAlignment = HorizontalAlignment.Center;
            // The count turns danger-coloured only for past-due boxes holding at least one
            // instrument.
            if (kutu.Gecmis && kutu.Adet > 0)
                sayi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            icerik.Children.Add(sayi);
            var etiket = Ui.Yazi(kutu.Etiket, boyut: 11.5);
            etiket.HorizontalAlignment = HorizontalAlignment.Center;
            icerik.Children.Add(etiket);
            if (para)
            {
                // Revenue is rounded to whole units with Dv.Yuvarla, formatted with zero decimals,
                // and followed by the lira sign.
                var ciro = Ui.Yazi(Tr.SayiKisa(Dv.Yuvarla(kutu.Ciro, 0), 0) + " ₺", muted: true, boyut: 11);
                ciro.HorizontalAlignment = HorizontalAlignment.Center;
                icerik.Children.Add(ciro);
            }
            // Empty boxes are dimmed to 55% opacity but are still built and remain clickable.
            var kart = new Border
            {
                Width = 96, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6, 8, 6, 8),
                CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), Child = icerik,
                Opacity = kutu.Adet == 0 ? 0.55 : 1.0,
            };
            // Resource references, unlike fixed brushes, follow theme resource changes at runtime.
            kart.SetResourceReference(Border.BackgroundProperty, kutu.Gecmis ? "DangerLightBrush" : "CardAltBrush");
            kart.SetResourceReference(Border.BorderBrushProperty, kutu.Gecmis ? "DangerBrush" : "LineBrush");
            if (radar)
            {
                kart.ToolTip = kutu.Etiket + ": vade radarında aç";
                // Opens vade-radari with the box's Bas–Bit range and gecikmis as 1 for past-due or
                // 0 otherwise. Each foreach iteration has its own kutu, so each lambda keeps its
                // own box.
                Ui.Tiklanabilir(kart, () => Gezgin.Sayfa("vade-radari",
                    new { bas = kutu.Bas, bit = kutu.Bit, gecikmis = kutu.Gecmis ? 1 : 0 }), "LineStrongBrush");
            }
            dizi.Children.Add(kart);
        }
        return Ui.Dikey(6, dizi,
            Ui.Ipucu("Kutu: o ay vadesi dolan alet sayısı" + (para ? " ve beklenen servis cirosu" : "") + ". Pompa kartları sayılmaz, tabancalar ayrı sayılır."));
    }

    /// <summary>
    /// Right-aligned with width capped at 210, so a long list of names stays within the Durum
    /// column.
    /// </summary>
    private static TextBlock SagYazi(string metin)
    {
        var t = Ui.Yazi(metin, boyut: 13, atlam: true);
        t.TextAlignment = TextAlignment.Right;
        t.MaxWidth = 210;
        return t;
    }

    /// <summary>Huni adımı satırları (etiket + ilerleme çubuğu + sayı + yüzde) ve dönüşüm özeti.</summary>
    public static UIElement Huni(Dv.DonusumSonucu d, bool para)
    {
        (string Ad, int Sayi)[] adimlar =
        {
            ("Vadesi gelen", d.Gelen), ("Hatırlatılan", d.Hatirlatilan), ("Teklif verilen", d.Teklif),
            ("Servis kaydı açılan", d.Servis), ("Muayenede uygun", d.Uygun),
        };
        // The percentage base is d.Gelen but at least 1, which avoids division by zero. Example:
        // Gelen 40 and Hatirlatilan 25 give 25·100/40 = 62.5, rounded away from zero to 63.
        int tabanSayi = Math.Max(1, d.Gelen);
        var grafik = Ui.Dikey(6);
        foreach (var (adim, sayi) in adimlar)
        {
            decimal yuzde = Math.Round(sayi * 100m / tabanSayi, 0, MidpointRounding.AwayFromZero);
            // Four columns: a 170-wide label, a star-sized bar (at least 80), a 54-wide count and
            // a 48-wide percentage.
            var satir = new Grid();
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 80 });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            var etiket = Ui.Yazi(adim);
            etiket.VerticalAlignment = VerticalAlignment.Center;
            satir.Children.Add(etiket);
            // The bar fraction is floored at 2%, so a zero step still shows a sliver, e.g. a yuzde
            // of 0 draws 0.02.
            var cubuk = Ui.IlerlemeCubugu((double)Math.Max(2m, yuzde) / 100, "ana", 12);
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            cubuk.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(cubuk, 1);
            satir.Children.Add(cubuk);
            var sayiMetin = Kalin(sayi.ToString(Inv));
            sayiMetin.HorizontalAlignment = HorizontalAlignment.Right;
            sayiMetin.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(sayiMetin, 2);
            satir.Children.Add(sayiMetin);
            var yuzdeMetin = Ui.Yazi("%" + yuzde.ToString(Inv), muted: true, boyut: 12);
            yuzdeMetin.HorizontalAlignment = HorizontalAlignment.Right;
            yuzdeMetin.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(yuzdeMetin, 3);
            satir.Children.Add(yuzdeMetin);
            grafik.Children.Add(satir);
        }
        // Conversion uses the same base but one decimal: Uygun 13 of Gelen 40 gives 32.5. Tuples
        // paired with true are passed to Paragraf as separate parts from the plain strings.
        var parcalar = new List<object>
        {
            "Dönüşüm (muayenede uygun / vadesi gelen): ",
            ("%" + Tr.SayiKisa(Math.Round(d.Uygun * 100m / tabanSayi, 1, MidpointRounding.AwayFromZero), 1), true),
            " · Başka servise giden: ",
            (d.BaskaServis.ToString(Inv), true),
            " · Kayıp riski: ",
            (d.Risk.Count.ToString(Inv), true),
        };
        // The lost-revenue part is appended only when para is true.
        if (para)
        {
            parcalar.Add(" · Kaybedilen tahmini ciro: ");
            parcalar.Add((Tr.ParaBicim(d.KayipCiro), true));
        }
        var alt = Paragraf(parcalar.ToArray());
        alt.FontSize = 12;
        alt.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        alt.Margin = new Thickness(0, 6, 0, 0);
        grafik.Children.Add(alt);
        return grafik;
    }

    /// <summary>Ana sayfa kaynak paneli: mühür stoğu (teknisyen: kendi zimmeti; yönetici/ofis: depo + zimmet
    /// + kritik zimmet dökümü), etalon/belge geçerlilik.</summary>
    public static UIElement Kaynak(Uygulama app)
    {
        string bugun = Tr.Bugun();
        var satirlar = new List<object[]>();

        // Technicians see only their own assigned seals. Other users get warehouse and assignment
        // totals, the low-stock list and a mismatch count.
        if (Dv.TeknisyenMi(app))
        {
            // A missing user id becomes 0 through GetValueOrDefault, so the query then counts
            // seals with zimmetli = 0.
            long zimmetim = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ?", Dv.KullaniciId(app).GetValueOrDefault());
            // The threshold is the sector setting min_zimmet_muhur, with 20 passed as the second
            // argument. Only counts strictly below it get the "kritik stok" badge.
            UIElement deger = zimmetim >= app.SektorAyarTam("min_zimmet_muhur", 20)
                ? Kalin(zimmetim.ToString(Inv))
                : Ui.Yatay(6, Kalin(zimmetim.ToString(Inv)), Ui.Rozet("kritik stok", "kirmizi", true));
            satirlar.Add(new object[] { "Zimmetimdeki mühür", deger });
        }
        else
        {
            // Yönetici: depo + zimmetteki toplam + kritik zimmet dökümü + son 30 gün + uyuşmazlık.
            long depoda = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'depoda'");
            long zimmetli = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'zimmette'");
            // Date-only cutoffs get " 00:00:00" appended, so the 30-day window (and the 90-day
            // window below) starts at midnight.
            long son30 = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'kullanildi' AND `kullanim_tarihi` >= ?", Tr.TarihEkle(bugun, -30, "day") + " 00:00:00");
            long uyusmazlik = app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `muhur_uyusmazligi` = 1 AND `islem_tarihi` >= ?", Tr.TarihEkle(bugun, -90, "day") + " 00:00:00");
            satirlar.Add(new object[] { "Mühür: depoda / zimmette / son 30 gün kullanılan",
                $"{depoda} / {zimmetli} / {son30}" });
            long esik = app.SektorAyarTam("min_zimmet_muhur", 20);
            var kritik = new List<string>();
            // Only field users with an active personel row (a non-zero id) are checked; those
            // below esik are listed as "name (count)".
            foreach (var (uid, ad) in Dv.SahaKullanicilari(app))
                if (app.Db.DegerTam("SELECT `id` FROM `personel` WHERE `kullanici_id` = ? AND `aktif` = 1", uid) != 0)
                {
                    long zimmet = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ?", uid);
                    if (zimmet < esik) kritik.Add(ad + " (" + zimmet.ToString(Inv) + ")");
                }
            // An empty list shows a green "yok" badge instead of text.
            satirlar.Add(new object[] { "Kritik zimmet stoğu (< " + esik.ToString(Inv) + ")", kritik.Count > 0 ? SagYazi(string.Join(", ", kritik)) : Ui.Rozet("yok", "yesil", true) });
            satirlar.Add(new object[] { "Mühür uyuşmazlığı (90 gün)", uyusmazlik > 0 ? Ui.Rozet(uyusmazlik.ToString(Inv), "kirmizi", true) : Ui.Rozet("yok", "yesil", true) });
        }

        // Etalonlar ve personel belgeleri: süresi yaklaşan ya da geçenler uyarılır.
        foreach (var et in app.Db.Satirlar("SELECT * FROM `referans_ekipman` WHERE `durum` = 'kullanimda' AND `gecerlilik_bitis` <= ? ORDER BY `gecerlilik_bitis`", Tr.TarihEkle(bugun, 60, "day")))
        {
            // Covers in-use reference equipment expiring within 60 days, including expired items.
            // Negative remaining days read "süresi geçti — kilitli", 0–30 days orange, and later
            // ones yellow.
            int kalan = Tr.GunFarki(bugun, et["gecerlilik_bitis"]);
            satirlar.Add(new object[] { "Etalon " + et.Metin("ekipman_no") + " " + et.Metin("ad"),
                kalan < 0 ? Ui.Rozet("süresi geçti — kilitli", "kirmizi", true) : Ui.Rozet(kalan.ToString(Inv) + " gün kaldı", kalan <= 30 ? "turuncu" : "sari", true) });
        }
        // Personnel certificates use a 90-day horizon with the same bands, so 31–90 days show
        // yellow.
        foreach (var p in app.Db.Satirlar("SELECT * FROM `personel` WHERE `aktif` = 1 AND `belge_bitis` IS NOT NULL AND `belge_bitis` <= ? ORDER BY `belge_bitis`", Tr.TarihEkle(bugun, 90, "day")))
        {
            int kalan = Tr.GunFarki(bugun, p["belge_bitis"]);
            satirlar.Add(new object[] { "Belge: " + p.Metin("ad_soyad"),
                kalan < 0 ? Ui.Rozet("süresi geçti", "kirmizi", true) : Ui.Rozet(kalan.ToString(Inv) + " gün kaldı", kalan <= 30 ? "turuncu" : "sari", true) });
        }

        // Right-aligns each Durum cell that is an element; plain strings such as the seal-count
        // line fail the type test and are left as they are.
        foreach (var r in satirlar)
            if (r[1] is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Right;
        // A two-column table of Kalem and Durum, with "Kayıt bulunamadı." passed as the text for
        // when satirlar is empty.
        return Ui.Tablo(new[] { new TabloSutunu("Kalem"), new TabloSutunu("Durum", true, "Auto") }, satirlar, null, null, "Kayıt bulunamadı.", true, null, false);
    }
}
