/*
 * Builds three internal WPF report pages: conversion analysis, the seal usage ledger and the stamp
 * rejection report. Each page method first reads its period through Donem, then gets data from Dv
 * helpers or direct SQL on app.Db. It tallies counts in dictionaries and returns a vertical stack
 * of cards, with DonemFormu at the top. DonemFormu writes the chosen dates back into the page
 * parameters "bas" and "bit" and calls Yenile, so the next render picks them up through Donem. The
 * ledger rows come from DefterVerisi, which feeds both the on-screen table and the export, so both
 * show the same rows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace DamgaVakti;

/// <summary>İç raporlar: dönüşüm analizi, mühür kullanım defteri, damga reti raporu.</summary>
public static class DvRaporlar
{
    /// <summary>
    /// Invariant culture keeps counts and yyyy-MM-dd date strings independent of the user's
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Rapor dönemi girdileri boşsa ya da sayfaya işlenemiyorsa verilen başlangıç tarihinden bugüne bakılır.</summary>
    public static (string Bas, string Bit) Donem(SayfaBaglami b, string varsayilanBas)
    {
        string? bas = Alan.TarihCoz(Dv.Metin(b.Al("bas")));
        // A missing end date always falls back to today, while a missing start date uses the
        // caller's default, which differs per report.
        string bit = Alan.TarihCoz(Dv.Metin(b.Al("bit"))) ?? Tr.Bugun();
        bas ??= varsayilanBas;
        // Ordinal string comparison orders these values correctly only because both use the same
        // year-month-day layout. If the end comes before the start, the pair is swapped instead of
        // rejected.
        return string.CompareOrdinal(bit, bas) < 0 ? (bit, bas) : (bas, bit);
    }

    /// <summary>Rapor sayfasının üstündeki dönem kartı.</summary>
    public static UIElement DonemFormu(SayfaBaglami b, string bas, string bit, UIElement? ek = null)
    {
        // Both pickers start from the period currently shown, so pressing the button without edits
        // reloads the same range.
        TarihAlani basGirdi = Ui.Tarih(null, Cevir.Tarih(bas));
        basGirdi.Width = 150;
        TarihAlani bitGirdi = Ui.Tarih(null, Cevir.Tarih(bit));
        bitGirdi.Width = 150;
        Button buton = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // If a picker is cleared, its end keeps the previous value. The date is written in the
            // same yyyy-MM-dd form that Donem parses on refresh.
            b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            b.Yenile();
        });
        WrapPanel dizi = new();
        // The optional extra element is null when not given. The FrameworkElement check skips it,
        // together with any element that is not a FrameworkElement.
        foreach (UIElement? oge in new UIElement?[] { Ui.Yazi("Dönem", false, 13, true), basGirdi, bitGirdi, buton, ek })
        {
            if (oge is FrameworkElement cerceve)
            {
                cerceve.Margin = new Thickness(0, 4, 10, 4);
                cerceve.VerticalAlignment = VerticalAlignment.Center;
                dizi.Children.Add(cerceve);
            }
        }
        return Ui.Kart(dizi);
    }

    // ==============================================================
    // DÖNÜŞÜM ANALİZİ
    // ==============================================================

    private static string Yuzde(int pay, int payda) => "%" + Tr.SayiKisa(Math.Round(pay * 100m / Math.Max(1, payda), 1, MidpointRounding.AwayFromZero), 1);

    /// <summary>
    /// The conversion report defaults to the last 180 days of due dates.
    /// </summary>
    public static object Donusum(Uygulama app, SayfaBaglami b)
    {
        (string bas, string bit) = Donem(b, Tr.TarihEkle(Tr.Bugun(), -180, "day"));
        Dv.DonusumSonucu sonuc = Dv.Donusum(app, bas, bit);
        // When the user may not see money, every amount column shows a dash instead of a value.
        bool para = Dv.ParaGorur(app);

        Yigin sayfa = Ui.Dikey(16,
            DonemFormu(b, bas, bit),
            Ui.Kart(DvArayuz.Huni(sonuc, para), "Dönüşüm hunisi — vadesi " + Tr.TarihBicim(bas) + " ile " + Tr.TarihBicim(bit) + " arasında olan aletler"));

        // Müşteri türü sınıflaması ayar listesinden okunur.
        OrderedDictionary<string, string> mtSecenek = app.Varlik("musteri").Alan("musteri_turu")?.Secenekler ?? Dv.MusteriTuru;

        // Both breakdowns go through the same loop, sorted by number due, descending.
        // Customer-type keys are shown by their option label and fall back to the raw key.
        // District keys are shown as they are.
        foreach ((string kirilim, string baslik) in new[] { ("ilce", "İlçe"), ("musteri_turu", "Müşteri türü") })
        {
            List<object[]> satirlar = (kirilim == "ilce" ? sonuc.Ilce : sonuc.MusteriTuru)
                .OrderByDescending(x => x.Value.Gelen)
                .Select(x => new object[] { kirilim == "musteri_turu" ? mtSecenek.GetValueOrDefault(x.Key, x.Key) : x.Key, x.Value.Gelen.ToString(Inv), x.Value.Uygun.ToString(Inv), Yuzde(x.Value.Uygun, x.Value.Gelen), x.Value.Kayip.ToString(Inv), para ? Tr.ParaBicim(x.Value.KayipCiro, "₺") : "—" })
                .ToList();
            sayfa.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu(baslik, false, "2*", 0, false), "Vadesi gelen:sag", "Uygun:sag", "Dönüşüm:sag", "Kayıp / risk:sag", "Kayıp ciro:sag" }, satirlar, emptyText: "Bu dönemde vadesi gelen alet yok."), baslik + " kırılımı"));
        }

        // Today is read once, so every risk row measures its delay in days against the same day.
        string bugun = Tr.Bugun();
        List<object[]> riskSatirlari = sonuc.Risk
            .Select(r => new object[] { DvArayuz.Kalin(r.Alet.Metin("alet_no")), app.GorunumAdi("musteri", r.Alet.Tam("musteri_id")), r.Alet.Metin("seri_no"), Tr.TarihBicim(r.Vade), Tr.GunFarki(r.Vade, bugun).ToString(Inv), para ? Tr.ParaBicim(r.Ciro, "₺") : "—" })
            .ToList();
        // The click index maps straight to sonuc.Risk because riskSatirlari keeps that list's
        // order.
        sayfa.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Alet", false, "Auto", 0, false), new TabloSutunu("Müşteri", false, "2*", 0, false), "Seri no", new TabloSutunu("Vade", false, "Auto", 0, false), "Gecikme (gün):sag", "Ciro:sag" }, riskSatirlari, onClick: i => Gezgin.Ac("olcu_aleti", sonuc.Risk[i].Alet.Tam("id")), emptyText: "Kayıp riski taşıyan alet yok."),
            "Kayıp riski: vadesi 60 günden fazla geçmiş, son 120 günde temas ve servis yok"));
        return sayfa;
    }

    // ==============================================================
    // MÜHÜR KULLANIM DEFTERİ
    // ==============================================================

    private sealed record DefterSatiri(Kayit Muhur, Kayit? Servis, Kayit? Alet, string Kisi, string Musteri, string Tarih, bool Uyusmaz);

    /// <summary>
    /// Builds ledger rows from seals in a closed state, meaning used, waste, cancelled or lost. A
    /// seal's date is its usage date, or its last update when there is none. Appending 00:00:00 and
    /// 23:59:59 makes the whole first and last day count.
    /// </summary>
    private static List<DefterSatiri> DefterVerisi(Uygulama app, string bas, string bit)
    {
        List<DefterSatiri> satirlar = [];
        foreach (Kayit m in app.Db.Satirlar("SELECT * FROM `muhur` WHERE `durum` IN ('kullanildi', 'fire', 'iptal', 'kayip') AND COALESCE(`kullanim_tarihi`, `guncelleme`) >= ? AND COALESCE(`kullanim_tarihi`, `guncelleme`) <= ? ORDER BY COALESCE(`kullanim_tarihi`, `guncelleme`), `muhur_no`", bas + " 00:00:00", bit + " 23:59:59"))
        {
            // Service and instrument are looked up one seal at a time. Either stays null when the
            // seal holds no link.
            Kayit? servis = Cevir.Bos(m["servis_kaydi_id"]) ? null : app.Bul("servis_kaydi", m.Tam("servis_kaydi_id"));
            Kayit? alet = Cevir.Bos(m["olcu_aleti_id"]) ? null : app.Bul("olcu_aleti", m.Tam("olcu_aleti_id"));
            // The person is the service technician when a service with a non-zero technician is
            // linked. Otherwise it is the seal's assignee, and 0 becomes "—" below.
            long kisi = servis is not null && servis.Tam("teknisyen") != 0 ? servis.Tam("teknisyen") : m.Tam("zimmetli");
            string musteri = alet is null ? "" : app.GorunumAdi("musteri", alet.Tam("musteri_id"));
            string tarih = m.Metin("kullanim_tarihi");
            // This matches the COALESCE order in the query. It also treats an empty usage date as
            // missing.
            if (tarih.Length == 0) tarih = m.Metin("guncelleme");
            // A row is flagged as a mismatch only when a linked service has a non-empty mismatch
            // field.
            satirlar.Add(new DefterSatiri(m, servis, alet, kisi == 0 ? "—" : app.KullaniciAdi(kisi), musteri, tarih, servis is not null && !Cevir.Bos(servis["muhur_uyusmazligi"])));
        }
        return satirlar;
    }

    /// <summary>Excel'e / denetime verilecek biçim: aynı sorgunun satırları.</summary>
    public static void MuhurDefteriAktar(Uygulama app, string bas, string bit)
    {
        // The export adds the description column and writes the mismatch as text, columns the
        // screen table does not show.
        string[] basliklar = ["Mühür no", "Tür", "Durum", "Tarih", "Teknisyen", "Müşteri", "Alet no", "Seri no", "Mühür konumu", "Servis no", "Sökülen mühür", "Uyuşmazlık", "Açıklama"];
        List<IReadOnlyList<object>> satirlar = [.. DefterVerisi(app, bas, bit).Select(s => (IReadOnlyList<object>)new object[] { s.Muhur.Metin("muhur_no"), app.Goster("muhur", "tur", s.Muhur["tur"]), app.Goster("muhur", "durum", s.Muhur["durum"]), Tr.TarihSaatBicim(s.Tarih), s.Kisi, s.Musteri, s.Alet?.Metin("alet_no") ?? "", s.Alet?.Metin("seri_no") ?? "", s.Muhur.Metin("muhur_konumu"), s.Servis?.Metin("servis_no") ?? "", s.Servis?.Metin("eski_muhur_no") ?? "", s.Uyusmaz ? "Evet" : "", s.Muhur.Metin("aciklama") })];
        // The file name includes the period, so exports of different ranges do not share a name.
        DisaAktar.Tablo(app, $"muhur-kullanim-defteri-{bas}-{bit}", "Mühür kullanım defteri", basliklar, satirlar);
    }

    /// <summary>
    /// The ledger defaults to the start of the current year.
    /// </summary>
    public static object MuhurDefteri(Uygulama app, SayfaBaglami b)
    {
        // Varsayılan dönem: yıl başından bugüne.
        (string bas, string bit) = Donem(b, Saat.Bugun.Year.ToString(Inv) + "-01-01");
        List<DefterSatiri> veri = DefterVerisi(app, bas, bit);

        // Teknisyen bazlı fire: önce zimmetteki + kullanılan + fire üçlüsü, sonra oran.
        Dictionary<string, (int Kullanilan, int Fire)> kisiselOzet = [];
        // Totals are keyed by display name, not user id. Every status other than "kullanildi"
        // (fire, iptal, kayip) counts as waste.
        foreach (DefterSatiri s in veri)
        {
            (int k, int f) = kisiselOzet.GetValueOrDefault(s.Kisi);
            if (s.Muhur.Metin("durum") == "kullanildi") k++; else f++;
            kisiselOzet[s.Kisi] = (k, f);
        }

        List<object[]> ozetSatirlari = [];
        // Each field user costs one COUNT query for seals still assigned. Ledger totals are
        // matched by name, so "—" rows and names outside this list never appear in the summary.
        foreach ((long id, string ad) in Dv.SahaKullanicilari(app))
        {
            long zimmette = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ?", id);
            (int k, int f) = kisiselOzet.GetValueOrDefault(ad);
            // Users with nothing assigned, used or wasted are left out of the summary.
            if (zimmette == 0 && k == 0 && f == 0) continue;
            // Yuzde divides by at least 1, so zero usage gives %0 instead of failing. For example,
            // 3 waste out of 12 gives 25.0.
            ozetSatirlari.Add(new object[] { ad, zimmette.ToString(Inv), k.ToString(Inv), f.ToString(Inv), Yuzde(f, k + f) });
        }

        List<object[]> satirlar = [.. veri.Select(s =>
        {
            UIElement aletHucresi = s.Alet is null ? Ui.Yazi("—", true, 13, false, true) : Ui.IkiSatir(s.Alet.Metin("alet_no"), "SN " + s.Alet.Metin("seri_no"));
            UIElement sokulenMuhur = s.Uyusmaz
                ? Ui.Yatay(6, Ui.Yazi(s.Servis?.Metin("eski_muhur_no") ?? "", false, 13, false), Ui.Rozet("uyuşmazlık", "kirmizi", true))
                : Ui.Yazi(s.Servis?.Metin("eski_muhur_no") ?? "", false, 13, false);
            return new object[] { DvArayuz.Kalin(s.Muhur.Metin("muhur_no")), app.Goster("muhur", "tur", s.Muhur["tur"]), Ui.SecimRozeti(app, "muhur", "durum", s.Muhur["durum"]), Tr.TarihSaatBicim(s.Tarih), s.Kisi, s.Musteri, aletHucresi, s.Muhur.Metin("muhur_konumu"), s.Servis is not null ? s.Servis.Metin("servis_no") : "—", sokulenMuhur };
        })];

        // The export uses the same bas and bit as the page, so the file matches the table on
        // screen.
        Button aktarButon = Ui.Buton("Excel / CSV", "hayalet", "indir", () => MuhurDefteriAktar(app, bas, bit));

        // A ledger row click opens the linked service record if there is one, otherwise the seal
        // itself.
        Yigin sayfa = Ui.Dikey(16,
            DonemFormu(b, bas, bit, aktarButon),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Teknisyen", false, "2*", 0, false), "Zimmetteki:sag", "Kullanılan:sag", "Fire / iptal / kayıp:sag", "Fire oranı:sag" }, ozetSatirlari, emptyText: "Kayıt yok."), "Teknisyen özeti"),
            Ui.Kart(Ui.GenisTablo(Ui.Tablo(
                    new TabloSutunu[] { new TabloSutunu("Mühür no", false, "Auto", 0, false), new TabloSutunu("Tür", false, "Auto", 0, false), new TabloSutunu("Durum", false, "Auto", 0, false), new TabloSutunu("Tarih", false, "Auto", 0, false), "Teknisyen", new TabloSutunu("Müşteri", false, "1.4*", 0, false), new TabloSutunu("Alet", false, "Auto", 0, false), "Konum", new TabloSutunu("Servis", false, "Auto", 0, false), new TabloSutunu("Sökülen mühür", false, "Auto", 0, false) },
                    satirlar,
                    null,
                    i => { DefterSatiri s = veri[i]; if (s.Servis is not null) Gezgin.Ac("servis_kaydi", s.Servis.Id); else Gezgin.Ac("muhur", s.Muhur.Tam("id")); },
                    "Bu dönemde kullanılan ya da fire verilen mühür yok.",
                    true,
                    null,
                    false), 1100),
                $"Mühür kullanım defteri ({satirlar.Count} kayıt)"));
        return sayfa;
    }

    // ==============================================================
    // DAMGA RETİ RAPORU
    // ==============================================================

    public static object RetAnalizi(Uygulama app, SayfaBaglami b)
    {
        (string bas, string bit) = Donem(b, (Saat.Bugun.Year - 1).ToString(Inv) + "-01-01");
        // Only inspection items with result uygun or ret inside the period are read. The join
        // brings in the inspecting body and application number for each item.
        List<Kayit> kalemler = app.Db.Satirlar("SELECT k.*, b.`muayene_kurumu`, b.`basvuru_no` FROM `basvuru_kalem` k JOIN `muayene_basvuru` b ON b.`id` = k.`muayene_basvuru_id` WHERE k.`sonuc` IN ('uygun', 'ret') AND k.`muayene_tarihi` >= ? AND k.`muayene_tarihi` <= ?", bas, bit);

        // Instrument types are loaded once, keyed by id, so each item resolves its type name
        // without another query.
        OrderedDictionary<long, Kayit> aletTurleri = Dv.AletTurleri(app);
        // OrderedDictionary keeps first-seen order. The tables below list groups in that order,
        // unsorted.
        Dictionary<string, OrderedDictionary<string, (int Uygun, int Ret)>> ozetler = new() { ["kurum"] = new(), ["tur"] = new(), ["teknisyen"] = new() };
        Dictionary<string, int> nedenler = [];

        foreach (Kayit kalem in kalemler)
        {
            // A missing instrument gives the type "—". A missing service link gives the fixed
            // label below in place of a technician.
            Kayit? alet = app.Bul("olcu_aleti", kalem.Tam("olcu_aleti_id"));
            Kayit? servis = Cevir.Bos(kalem["servis_kaydi_id"]) ? null : app.Bul("servis_kaydi", kalem.Tam("servis_kaydi_id"));
            string kurum = kalem.Metin("muayene_kurumu");
            string tur = alet is null ? "—" : aletTurleri.GetValueOrDefault(alet.Tam("alet_turu_id"))?.Metin("ad") ?? "—";
            string teknisyen = servis is null ? "Servis kaydı bağlanmamış" : app.KullaniciAdi(servis.Tam("teknisyen"));
            (string Baslik, string Deger)[] boyutlar =
            {
                ("kurum", Dv.Kurum.GetValueOrDefault(kurum, kurum)),
                ("tur", tur),
                ("teknisyen", teknisyen)
            };
            // Each item is counted once in every one of the three groups, so all three add up to
            // the same total.
            foreach ((string grup, string deger) in boyutlar)
            {
                (int u, int r) = ozetler[grup].GetValueOrDefault(deger);
                // Anything other than uygun counts as a rejection. The query only returns the two
                // values.
                if (kalem.Metin("sonuc") == "uygun") u++; else r++;
                ozetler[grup][deger] = (u, r);
            }
            if (kalem.Metin("sonuc") == "ret")
            {
                // Reasons are trimmed, and blank ones are grouped under "Belirtilmemiş", so "x"
                // and " x " count as one reason.
                string neden = kalem.Metin("ret_nedeni").Trim();
                if (neden.Length == 0) neden = "Belirtilmemiş";
                nedenler[neden] = nedenler.GetValueOrDefault(neden) + 1;
            }
        }

        // Totals come from the institution group. Any group would give the same sums, because each
        // item is counted in all three.
        int uygun = ozetler["kurum"].Values.Sum(x => x.Uygun);
        int ret = ozetler["kurum"].Values.Sum(x => x.Ret);
        // The first-pass rate is uygun / (uygun + ret). For example, 45 passed and 5 rejected give
        // 90.0.
        Yigin sayfa = Ui.Dikey(16,
            DonemFormu(b, bas, bit),
            Ui.DengeliIzgara(new UIElement[]
            {
                Ui.Istatistik("Sonuçlanan muayene", (uygun + ret).ToString(Inv), "belge", "mavi"),
                Ui.Istatistik("Uygun (damgalandı)", uygun.ToString(Inv), "onay", "yesil"),
                Ui.Istatistik("Ret", ret.ToString(Inv), "uyari", "kirmizi"),
                Ui.Istatistik("İlk seferde geçme", Yuzde(uygun, uygun + ret), "hedef", "mor")
            }, 4, 16, 200));

        foreach ((string grup, string baslik) in new[] { ("kurum", "Muayene kurumu"), ("tur", "Alet türü"), ("teknisyen", "Ayarı yapan teknisyen") })
        {
            List<object[]> satirlar = ozetler[grup]
                .Select(x => new object[] { x.Key, x.Value.Uygun.ToString(Inv), x.Value.Ret.ToString(Inv), Yuzde(x.Value.Ret, x.Value.Uygun + x.Value.Ret) })
                .ToList();
            sayfa.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu(baslik, false, "2*", 0, false), "Uygun:sag", "Ret:sag", "Ret oranı:sag" },
                satirlar,
                null,
                null,
                "Bu dönemde sonuçlanan muayene yok.",
                true,
                null,
                false), baslik + " bazında"));
        }

        // Reasons are charted by count, descending. When nothing was rejected, a placeholder is
        // shown instead of an empty chart.
        sayfa.Children.Add(Ui.Kart(nedenler.Count > 0 ? Ui.CubukGrafik(nedenler.OrderByDescending(x => x.Value).Select(x => (x.Key, (double)x.Value)).ToList(), "sayi", 180, "ana") : Ui.Bos("Ret kaydı yok.", "onay"), "Ret nedenleri"));
        return sayfa;
    }
}
