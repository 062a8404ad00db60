/*
 * Builds three printable documents for a measuring-instrument service business: an adjustment
 * report for one service record, an inspection application letter with an attached instrument
 * list, and a payment receipt. Each public method takes a BelgeYazici to write into, the record
 * being printed and the Uygulama used to load related records, labels and user names. Linked
 * records are fetched with app.Bul or app.Kalemler, and numbers and dates are formatted with the
 * Tr helpers. Free text goes through K before being placed in boxes, tables, notes, totals and
 * signature blocks. Bold markup is added outside K so it is not escaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CY.Belge;
using CY.Veri;

using static CY.Arayuz.BelgeServisi;

namespace DamgaVakti;

/// <summary>Ölçüm servisi belgeleri: ayar raporu, muayene başvuru dilekçesi, tahsilat makbuzu.</summary>
public static class DvBelgeler
{
    /// <summary>
    /// Invariant culture is used for counts and row numbers, so their digits do not depend on the
    /// server's culture settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Null becomes an empty string before escaping, so callers can pass musteri?.Metin(...)
    /// directly when a lookup returned null.
    /// </summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? string.Empty);

    /// <summary>
    /// A null or empty value prints as an em dash. Any other value goes to Tr.SayiKisa with b as
    /// its second argument: 4 by default, 3 for capacity and 1 for temperatures.
    /// </summary>
    private static string S(object? x, int b = 4) => Cevir.NullVeyaBos(x) ? "—" : Tr.SayiKisa(x, b);

    // --------------------------------------------------- ayar raporu -------------------------------------------------

    public static void AyarRaporu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // If the instrument is not found, an empty Kayit is used so the Metin calls below still
        // work. The alet.Count > 0 check further down tells this fallback apart from a real
        // record.
        var alet = app.Bul("olcu_aleti", kayit.Tam("olcu_aleti_id")) ?? new Kayit();
        // Instrument type, customer and new seal are looked up only when their id field is set.
        // Otherwise they stay null and are read through ?. or a null check.
        var tur = Cevir.Bos(alet["alet_turu_id"]) ? null : app.Bul("alet_turu", alet.Tam("alet_turu_id"));
        var musteri = Cevir.Bos(alet["musteri_id"]) ? null : app.Bul("musteri", alet.Tam("musteri_id"));
        var damga = Cevir.Bos(kayit["yeni_muhur_id"]) ? null : app.Bul("muhur", kayit.Tam("yeni_muhur_id"));
        var kalemler = app.Kalemler("servis_kaydi", kayit.Id);
        // The summary is built from all measurement lines, before and after adjustment. It later
        // supplies the measured-point count and the repeatability figures.
        var ozet = Dv.Degerlendir(kalemler);
        var birim = alet.Count > 0 ? app.Goster("olcu_aleti", "birim", alet["birim"]) : string.Empty;
        var plaka = alet.Metin("plaka");

        // Two boxes are placed side by side: customer on the left, instrument on the right. Trim
        // only strips spaces, so the address separator survives. With no customer and empty
        // district and province, " " + "" + " / " + "" trims to "/". The Max / e / class cell
        // takes capacity from the instrument but e from this service record, and an unknown class
        // code shows "—".
        b.IkiSutun(sol => sol.Kutu("Müşteri", k => k.TanimTablosu(
            ("Ünvan", K(musteri?.Metin("unvan"))),
            ("Adres", K(((musteri?.Metin("adres") ?? string.Empty) + " " + alet.Metin("ilce") + " / " + alet.Metin("il")).Trim())),
            ("Konum", K(alet.Metin("sube_adi"))),
            ("İş emri", Cevir.Bos(kayit["is_emri_id"]) ? "—" : K(app.GorunumAdi("is_emri", kayit.Tam("is_emri_id")))))),
            sag => sag.Kutu("Ölçü aleti", k => k.TanimTablosu(
                ("Alet no / tür", K(alet.Metin("alet_no") + " — " + (tur?.Metin("ad") ?? string.Empty))),
                ("Marka / model", K((alet.Metin("marka") + " " + alet.Metin("model")).Trim())),
                ("Seri no", K(alet.Metin("seri_no") + (plaka.Length > 0 ? " · " + plaka : string.Empty))),
                ("Max / e / sınıf", S(alet["max_kapasite"], 3) + " " + birim + " / " + S(kayit["e_degeri"], 4) + " " + birim
                    + " / " + Dv.Sinif.GetValueOrDefault(kayit.Metin("dogruluk_sinifi"), "—")),
                ("Tip onay no", K(alet.Metin("tip_onay_no"))))));

        var eski = kayit.Metin("eski_muhur_no");
        // The mismatch warning is appended after K, outside the escaped text, so its bold markup
        // survives.
        var uyari = Cevir.Bos(kayit["muhur_uyusmazligi"]) ? string.Empty : " — **alet kartındaki mühürle uyuşmuyor**";
        // An empty old seal number shows "—", followed by the seal state label in parentheses.
        var sokulen = K((eski.Length > 0 ? eski : "—") + " (" + app.Goster("servis_kaydi", "eski_muhur_durumu", kayit["eski_muhur_durumu"]) + ")") + uyari;
        var konum = kayit.Metin("muhur_konumu");
        // When the record has no seal location, the location stored on the new seal record is used
        // instead.
        if (konum.Length == 0) konum = damga?.Metin("muhur_konumu") ?? string.Empty;

        // The product temperature part is included whenever the field is not null. Ambient
        // temperature is always printed, showing "—" if empty.
        var servisSatirlari = new List<(string, string)>
        {
            ("Tarih", Tr.TarihSaatBicim(kayit["islem_tarihi"])),
            ("Yapılan işlemler", app.Goster("servis_kaydi", "islem_turleri", kayit["islem_turleri"])),
            ("Bulunan durum", K(kayit.Metin("ariza_tanimi"))),
            ("Yapılan işlem", K(kayit.Metin("yapilan_islem"))),
            ("Hata sınırı", app.Goster("servis_kaydi", "mpe_carpani", kayit["mpe_carpani"])
                + " · ortam " + S(kayit["ortam_sicakligi"], 1) + " °C"
                + (kayit["urun_sicakligi"] != null ? " · ürün " + S(kayit["urun_sicakligi"], 1) + " °C" : string.Empty)),
            ("Sökülen mühür", sokulen),
            ("Takılan mühür", damga != null ? K(damga.Metin("muhur_no") + " · " + konum) : "—"),
        };
        // A tariff row is added only when a new tariff is recorded. A missing old tariff shows
        // "—", for example "— → B".
        if (!Cevir.Bos(kayit["yeni_tarife"]))
        {
            var et = kayit.Metin("eski_tarife");
            servisSatirlari.Add(("Tarife", K((et.Length > 0 ? et : "—") + " → " + kayit.Metin("yeni_tarife"))));
        }
        b.Kutu("Servis — " + kayit.Metin("servis_no"), k => k.TanimTablosu(servisSatirlari));

        var etalonlar = new List<IReadOnlyList<string>>();
        // Both reference-standard ids are checked; zero ids are skipped. Ids whose record is not
        // found are silently dropped. If both fields hold the same id, that standard is listed
        // twice.
        foreach (var id in new[] { kayit.Tam("etalon1_id"), kayit.Tam("etalon2_id") }.Where(x => x != 0))
        {
            var e = app.Bul("referans_ekipman", id);
            if (e is null) continue;
            // Cell order must match the five headers passed to k.Tablo below. " (akredite)" is
            // added outside K whenever the accreditation flag is set.
            etalonlar.Add(
            [
                K(e.Metin("ekipman_no") + " " + e.Metin("ad")),
                e.Metin("sinif").ToUpperInvariant(),
                K(e.Metin("sertifika_no")),
                K(e.Metin("kalibrasyon_kurulusu")) + (Cevir.Bos(e["akredite_mi"]) ? string.Empty : " (akredite)"),
                Tr.TarihBicim(e["gecerlilik_bitis"]),
            ]);
        }
        b.Kutu("Kullanılan etalonlar", k =>
        {
            if (etalonlar.Count > 0)
                k.Tablo(["Etalon", "Sınıf", "Sertifika no", "Kalibrasyon kuruluşu", "Geçerlilik"], etalonlar);
            else
                k.Not("Etalon kaydedilmemiş.");
            // The adequacy warning depends only on etalon_yeterli being empty, so it also appears
            // when no standards are listed.
            if (Cevir.Bos(kayit["etalon_yeterli"]))
                k.Not("Not: etalonların toplam hatası, aletin en büyük yükteki izin verilen hatasının üçte birini aşıyor.");
        });

        // Lines are split on the ayar_oncesi flag, so every line lands in exactly one list. The
        // before section appears only if it has lines. The after section is always written, and
        // OlcumTablosu prints a note when it is empty.
        var ayarOncesi = kalemler.Where(r => !Cevir.Bos(r["ayar_oncesi"])).ToList();
        var ayarSonrasi = kalemler.Where(r => Cevir.Bos(r["ayar_oncesi"])).ToList();
        if (ayarOncesi.Count > 0)
        {
            b.Bolum("Ayar öncesi ölçümler (bulunan durum)");
            OlcumTablosu(b, ayarOncesi);
        }
        b.Bolum("Ayar sonrası ölçümler");
        OlcumTablosu(b, ayarSonrasi);

        // Any unrecognized or empty genel_sonuc code prints as "—".
        var genel = kayit.Metin("genel_sonuc") switch { "uygun" => "UYGUN", "uygun_degil" => "UYGUN DEĞİL", "eksik" => "ÖLÇÜM EKSİK", _ => "—" };
        var toplamlar = new List<(string, string)> { ("Ölçülen nokta", ozet.Olculen.ToString(Inv)) };
        // The repeatability row appears only when the summary has a spread value. " — sınır
        // aşıldı" is added when TekrarUygun is false.
        if (ozet.TekrarFark.HasValue)
            toplamlar.Add(("Tekrarlanabilirlik (max E − min E)", Tr.SayiKisa(ozet.TekrarFark, 4) + " " + birim + (ozet.TekrarUygun ? string.Empty : " — sınır aşıldı")));
        // The deadline is appended only when the record is ready for inspection and a deadline
        // date is set.
        toplamlar.Add(("Muayeneye hazır", Cevir.Bos(kayit["muayeneye_hazir"])
            ? "Hayır"
            : "Evet" + (Cevir.Bos(kayit["basvuru_son_tarih"]) ? string.Empty : " — başvuru son tarihi " + Tr.TarihBicim(kayit["basvuru_son_tarih"]))));
        toplamlar.Add(("Genel sonuç", genel));
        b.Toplamlar(toplamlar);

        // When no authority number is configured, the closing note ends without the authority
        // sentence.
        var yetki = app.SektorAyarMetin("yetki_belge_no", "");
        b.Not("Hata E = I − L (değişim noktası yönteminde E = I + e/2 − ΔL − L). İzin verilen hata alet türünün mevzuat parametrelerinden hesaplanmıştır. Bu rapor, servis ayarının kaydıdır; aletin damgalanması yetkili muayene kurumunun muayenesiyle olur."
            + (yetki.Length > 0 ? " Servis yetki belgesi no: " + K(yetki) + "." : string.Empty));

        // Three signature slots are created. The approver name is left blank when none is
        // recorded, and the customer slot never carries a name.
        b.Imzalar(
            new Imza("Teknisyen", app.KullaniciAdi(kayit.Tam("teknisyen"))),
            new Imza("Teknik sorumlu onayı", Cevir.Bos(kayit["onaylayan"]) ? string.Empty : app.KullaniciAdi(kayit.Tam("onaylayan"))),
            new Imza("Müşteri / teslim alan"));
    }

    /// <summary>
    /// Writes one measurement table, or only a note when the list is empty.
    /// </summary>
    private static void OlcumTablosu(BelgeYazici b, List<Kayit> liste)
    {
        if (liste.Count == 0)
        {
            b.Not("Ölçüm girilmemiş.");
            return;
        }
        TabloYaz(b, ["Test", "Nokta", "Uygulanan L", "Gösterge I", "ΔL", "Hata E", "İzin verilen ±", "Hata %", "Sonuç"],
            liste.Select(r =>
            {
                // A missing error value gives "ölçülmedi", and a missing limit gives "—".
                // Otherwise |E| is compared with the limit plus 1e-9. For example, E = −0.0005 and
                // mpe = 0.0005 gives 0.0005 ≤ 0.000500001, so the result is "Uygun".
                var hata = Dv.HataHesapla(r);
                var sonuc = !hata.HasValue ? "ölçülmedi"
                    : Cevir.NullVeyaBos(r["mpe"]) ? "—"
                    : Math.Abs(hata.Value) <= r.Ondalik("mpe") + 0.000000001m ? "Uygun" : "UYGUN DEĞİL";
                // The percentage is E × 100 / L, computed only for L > 0 to avoid dividing by
                // zero. E = 0.002 with L = 10 gives 0.02.
                var hataYuzde = hata.HasValue && r.Ondalik("yuk") > 0m ? Tr.SayiKisa(hata.Value * 100m / r.Ondalik("yuk"), 3) : "—";
                var test = r.Metin("test_turu");
                // An unknown test-type code is shown as the raw code. The sayir indices 2–7 cover
                // the columns from applied load to error percent.
                return (IReadOnlyList<string>)
                [
                    Dv.TestTuru.GetValueOrDefault(test, test), K(r.Metin("nokta")),
                    S(r["yuk"], 4), S(r["gosterge"], 4), S(r["ek_agirlik"], 4),
                    hata.HasValue ? Tr.SayiKisa(hata, 4) : "—", S(r["mpe"], 4), hataYuzde, "**" + sonuc + "**",
                ];
            }).ToList(), sayir: [2, 3, 4, 5, 6, 7]);
    }

    // --------------------------------------------------- muayene başvuru dilekçesi -----------------------------------

    public static void BasvuruDilekcesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var kalemler = app.Kalemler("muayene_basvuru", kayit.Id);
        var turler = Dv.AletTurleri(app);
        var firmaAdi = Cevir.Metin(app.Ayar("firma_adi", ""));
        var yetki = app.SektorAyarMetin("yetki_belge_no", "");
        var basvuruTuru = app.Goster("muayene_basvuru", "basvuru_turu", kayit["basvuru_turu"]);
        var muayeneYeri = app.Goster("muayene_basvuru", "muayene_yeri", kayit["muayene_yeri"]);

        var satirlar = new List<IReadOnlyList<string>>();
        // These accumulate across all lines: the fee total, the distinct customer ids (a HashSet,
        // so a customer with several instruments counts once and id 0 is excluded) and the running
        // row number.
        decimal harc = 0;
        var musteriId = new HashSet<long>();
        var sira = 0;
        foreach (var r in kalemler)
        {
            // A missing instrument still yields a row with blank cells, and its fee still counts
            // toward the total.
            var alet = app.Bul("olcu_aleti", r.Tam("olcu_aleti_id")) ?? new Kayit();
            var musteri = Cevir.Bos(alet["musteri_id"]) ? null : app.Bul("musteri", alet.Tam("musteri_id"));
            if (alet.Tam("musteri_id") != 0) musteriId.Add(alet.Tam("musteri_id"));
            harc += r.Ondalik("harc");
            var birim = alet.Count > 0 ? app.Goster("olcu_aleti", "birim", alet["birim"]) : string.Empty;
            var plaka = alet.Metin("plaka");
            // Newlines split the customer name from the address, and the serial number from the
            // plate, within one cell.
            satirlar.Add(
            [
                (++sira).ToString(Inv),
                K(musteri?.Metin("unvan")) + "\n" + K(((musteri?.Metin("adres") ?? string.Empty) + " " + alet.Metin("ilce")).Trim()),
                K(turler.GetValueOrDefault(alet.Tam("alet_turu_id"))?.Metin("ad")),
                K((alet.Metin("marka") + " " + alet.Metin("model")).Trim()),
                K(alet.Metin("seri_no")) + (plaka.Length > 0 ? "\n" + plaka : string.Empty),
                (Tr.SayiKisa(alet["max_kapasite"], 4) + " " + birim
                    + (Cevir.Bos(alet["dogruluk_sinifi"]) ? string.Empty : " / " + Dv.Sinif.GetValueOrDefault(alet.Metin("dogruluk_sinifi"), string.Empty))).Trim(),
                K(alet.Metin("mevcut_muhur_no")),
                app.Goster("basvuru_kalem", "muayene_turu", r["muayene_turu"]),
                Tr.ParaBicim(r["harc"], "₺"),
            ]);
        }

        var tarih = kayit.Metin("basvuru_tarihi");
        // Trimming spaces and slashes drops the separator when a part is missing. An empty
        // district with province "Ankara" gives "Ankara"; both empty gives "", so no location line
        // is printed.
        var ilce = (kayit.Metin("ilce") + " / " + kayit.Metin("il")).Trim(' ', '/');
        // Uses the application date, or today's date when none is stored.
        b.Paragraf(Tr.TarihUzun(tarih.Length > 0 ? tarih : Tr.Bugun(), false), Hiza.Sag);
        b.Paragraf("**" + K(Tr.TrBuyuk(kayit.Metin("kurum_adi"))) + "**" + (ilce.Length > 0 ? "\n" + K(ilce) : string.Empty), Hiza.Orta);
        b.Paragraf("**Konu:** Ölçü aletlerinin muayenesi hk. (" + K(basvuruTuru) + ")");
        var dekont = kayit.Metin("dekont_no");
        // The letter body states the line count and the fee total. It then says either that the
        // fee was paid with the given receipt number or that the receipt will be attached.
        b.Paragraf(
            "Firmamız " + K(firmaAdi) + (yetki.Length > 0 ? " (servis yetki belgesi no: " + K(yetki) + ")" : string.Empty)
            + " tarafından servis ve ayar hizmeti verilen, aşağıdaki listede müşteri, adres, tür ve seri numaraları yazılı "
            + kalemler.Count.ToString(Inv) + " adet ölçü aletinin 3516 sayılı Ölçüler ve Ayar Kanunu ve ilgili muayene yönetmeliği kapsamında "
            + K(Tr.TrKucuk(basvuruTuru)) + " muayenesinin yapılmasını"
            + (Cevir.Bos(kayit["muayene_yeri"]) ? string.Empty : " (" + K(Tr.TrKucuk(muayeneYeri)) + ")")
            + " arz ederiz. Muayene harçları toplamı " + Tr.ParaBicim(harc, "₺")
            + (dekont.Length > 0 ? " olup " + K(dekont) + " numaralı dekontla yatırılmıştır" : " olup dekont ekte sunulacaktır")
            + ".", Hiza.Iki);
        b.Paragraf("Gereğini bilgilerinize arz ederiz.");
        // Falls back to "Firma" when no company name is configured. The person name is null when
        // no responsible user is set.
        var imza = new Imza(firmaAdi.Length > 0 ? firmaAdi : "Firma", Cevir.Bos(kayit["sorumlu"]) ? null : app.KullaniciAdi(kayit.Tam("sorumlu")), "Yetkili imza / kaşe");
        // An empty left column pushes the signature block to the right half of the page.
        b.IkiSutun(sol => sol.Bosluk(), sag => sag.Imzalar(imza));

        b.Paragraf("**Ek:** Alet listesi (" + kalemler.Count.ToString(Inv) + " alet, " + musteriId.Count.ToString(Inv) + " müşteri)"
            + (dekont.Length > 0 ? ", harç dekontu" : string.Empty));
        b.Bolum("Ek — Muayeneye sunulan ölçü aletleri · " + kayit.Metin("basvuru_no"));
        // The placeholder row has nine cells to match the nine headers, so an application with no
        // instruments still renders a table.
        if (satirlar.Count == 0)
            satirlar.Add(["", "Başvuruda alet yok.", "", "", "", "", "", "", ""]);
        // Indices 0 and 8, the row number and the fee, are passed as sayir.
        TabloYaz(b, ["#", "Müşteri / adres", "Alet türü", "Marka / model", "Seri no", "Max / sınıf", "Mühür no", "Muayene", "Harç"],
            satirlar, sayir: [0, 8]);
        b.Toplamlar(("Alet sayısı", kalemler.Count.ToString(Inv)), ("Harç toplamı", Tr.ParaBicim(harc, "₺")));
    }

    // --------------------------------------------------- tahsilat makbuzu --------------------------------------------

    public static void Makbuz(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // The customer may be null here; K and the checks below handle that case.
        var musteri = app.Bul("musteri", kayit.Tam("musteri_id"));
        var emri = Cevir.Bos(kayit["is_emri_id"]) ? null : app.Bul("is_emri", kayit.Tam("is_emri_id"));
        var ciftler = new List<(string, string)>
        {
            ("Tarih", Tr.TarihBicim(kayit["tarih"])),
            ("Ödeyen", K(musteri?.Metin("unvan")) + (musteri != null && !Cevir.Bos(musteri["vkn_tckn"]) ? " · VKN/TCKN " + musteri.Metin("vkn_tckn") : string.Empty)),
            ("Ödeme türü", app.Goster("tahsilat", "odeme_turu", kayit["odeme_turu"])
                + (Cevir.Bos(kayit["vade_tarihi"]) ? string.Empty : " · vade " + Tr.TarihBicim(kayit["vade_tarihi"]))),
        };
        // A work-order row is added only when the receipt is linked to a work order and that
        // record is found.
        if (emri != null) ciftler.Add(("İş emri", K(emri.Metin("is_emri_no") + " — " + app.Goster("is_emri", "tur", emri["tur"]))));
        ciftler.Add(("Açıklama", K(kayit.Metin("aciklama"))));
        b.Kutu("Tahsilat makbuzu — " + kayit.Metin("makbuz_no"), k => k.TanimTablosu(ciftler));

        b.Toplamlar(("Tahsil edilen", Tr.ParaBicim(kayit["tutar"], "₺")));
        // Repeats the collected amount in words via Tr.Yaziyla.
        b.Not("Yalnız: " + Tr.Yaziyla(kayit.Ondalik("tutar")));
        // The balance line needs both a found customer and a true result from Dv.ParaGorur(app).
        if (musteri != null && Dv.ParaGorur(app))
            b.Not("Bu tahsilat sonrası cari bakiye: " + Tr.ParaBicim(Dv.MusteriBakiye(app, musteri.Id), "₺"));
        b.Imzalar(new Imza("Teslim eden"), new Imza("Tahsil eden", app.KullaniciAdi(kayit.Tam("tahsil_eden"))));
    }
}
