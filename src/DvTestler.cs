/*
 * Registers six business-rule tests. Each test builds its own data through `app.Kaydet`, reads the
 * stored rows back with `Bul`, `Kalemler` or direct SQL, and checks them with `app.Dogrula`.
 * Blocked operations run through `HataBekle`, which turns the expected validation or business
 * error into its message text, so a test can check which rule fired. `TartiAleti` is the common
 * starting point: it creates a scale of the first date-based class III type and places its last
 * inspection so the next due date lands a chosen number of months from today. Some checks rely on
 * seeded demo rows (an expired etalon, a used seal, a second technician, a specific bridge device,
 * an office user).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace DamgaVakti;

// Doğrulamaları, çakışmaları ve iş kurallarını denetleyen testler.
public static class DvTestler
{
    /// <summary>
    /// Invariant culture, so year numbers turn into plain digit strings whatever the machine's
    /// locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The one save option passed to every `Kaydet` call in this class.
    /// </summary>
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Registers each scenario with `d.Test`; the lambda receives the application instance that the
    /// scenario saves to and checks against.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        d.Test("Vade hesabı, gecikme, mükerrer seri no ve pompa durumu", app =>
        {
            // A `vadeAy` of -1 places the next due date one month in the past, which is what makes
            // the "gecikmis" check below meaningful.
            var (a, tur, mid) = TartiAleti(app, "ts-77 01", -1);
            // The next inspection must equal the last inspection shifted by the type's
            // `periyot_ay` months, computed with the same `Dv.AyEkle` helper.
            app.Dogrula(a.Metin("sonraki_muayene_tarihi") == Dv.AyEkle(a.Metin("son_muayene_tarihi"),
                (int)tur.Tam("periyot_ay")), "Sonraki muayene = son muayene + periyot olmalı, bulunan: " + a.Metin("sonraki_muayene_tarihi"));
            app.Dogrula(a.Metin("muayene_durumu") == "gecikmis",
                "Vadesi geçen alet \"gecikmiş\" olmalı, bulunan: " + a.Metin("muayene_durumu"));
            // The serial was entered as "ts-77 01", so the stored normalized form must be
            // upper-cased with the hyphen and the space removed.
            app.Dogrula(a.Metin("seri_no_norm") == "TS7701", "Seri no normalleştirilmeli, bulunan: " + a.Metin("seri_no_norm"));
            // The stamp year is compared with the first four characters of the last-inspection
            // date, which assumes the date is stored year-first.
            app.Dogrula(Cevir.Tam(a["son_damga_yili"]) == Cevir.Tam(a.Metin("son_muayene_tarihi")[..4])
                && a.Tam("vade_dogrulandi") == 1, "Damga yılı ve vade doğrulaması işlenmeli");

            // Takes the lowest-id instrument type whose due dates are counted in whole years
            // instead of from a date.
            var yil = app.Listele("alet_turu", new Kosul { ["vade_hesap"] = "yil_bazli" }, "id ASC", 1)[0];
            var tx = app.Kaydet("olcu_aleti", new Kayit
            {
                ["musteri_id"] = mid, ["alet_turu_id"] = yil.Id, ["seri_no"] = "TX-TEST-1",
                ["son_damga_yili"] = "2025", ["birim"] = "tl", ["plaka"] = "16 T 9999",
            }, null, null, Sessiz);
            // Worked example: with `periyot_ay` = 18, 18/12m = 1.5 rounds up to 2, giving
            // "2027-12-31". The `12m` keeps the division in decimal, so a partial year is not
            // truncated away before `Ceiling`.
            var vade = (2025 + (int)Math.Ceiling(yil.Tam("periyot_ay") / 12m)).ToString(Inv) + "-12-31";
            app.Dogrula(app.Bul("olcu_aleti", tx).Metin("sonraki_muayene_tarihi") == vade,
                "Yıl bazlı vade " + vade + " olmalı");

            // Same serial with a space and the brand in different case must still count as a
            // duplicate. This shows that both fields are compared after normalization.
            var mukerrer = HataBekle(app, () => app.Kaydet("olcu_aleti", new Kayit
            {
                ["musteri_id"] = mid, ["alet_turu_id"] = tur.Id, ["marka"] = "baster", ["seri_no"] = "TS 7701",
            }, null, null, Sessiz), "Aynı marka ve seri no ikinci kez açılmamalı");
            app.Dogrula(mukerrer.Contains("kayıtlı"), "Mükerrer uyarısı beklenirdi: " + mukerrer);

            var yeniSahip = app.Kaydet("musteri", new Kayit { ["unvan"] = "Test Yeni Sahip", ["musteri_turu"] = "market" }, null, null, Sessiz);
            // Same serial again under another customer, but with `devir_onay` = 1. This is the
            // transfer path, which the duplicate check above must let through.
            var devir = app.Kaydet("olcu_aleti", new Kayit
            {
                ["musteri_id"] = yeniSahip, ["alet_turu_id"] = tur.Id, ["marka"] = "Baster", ["seri_no"] = "TS7701",
                ["devir_onay"] = 1,
            }, null, null, Sessiz);
            // The original card is re-read by id because the `a` snapshot still holds its
            // pre-transfer values.
            app.Dogrula(app.Bul("olcu_aleti", a.Id).Metin("durum") == "satildi", "El değiştiren aletin eski kartı \"satıldı\" olmalı");
            var yeni = app.Bul("olcu_aleti", devir);
            // The new card must carry over the old last-inspection date and point back to the old
            // card through `onceki_kayit_id`.
            app.Dogrula(yeni.Metin("son_muayene_tarihi") == a.Metin("son_muayene_tarihi") && yeni.Tam("onceki_kayit_id") == a.Id,
                "Vade bilgisi ve önceki kart bağı devralınmalı");

            // Akaryakıt sayacı: tabancalar pompaya bağlanır, müşteri pompadan devralınır;
            // pompa durumu en kötü tabancadan, vadesi en yakın tabancadan gelir.
            var sayacTur = app.Listele("alet_turu", new Kosul { ["kategori"] = "akaryakit_sayaci" }, "id ASC", 1)[0];
            // The pump record itself has no inspection date. Its status and due date are expected
            // to come from its nozzles.
            var pompa = app.Kaydet("olcu_aleti", new Kayit
            {
                ["musteri_id"] = mid, ["alet_turu_id"] = sayacTur.Id, ["kayit_tipi"] = "pompa",
                ["seri_no"] = "POMPA-T1", ["birim"] = "l",
            }, null, null, Sessiz);
            // One nozzle is six months past its last inspection and the other 25 months past, so
            // the second one should be the overdue, earliest-due nozzle.
            var gecmis = Dv.AyEkle(Tr.Bugun(), -6);
            var cokGecmis = Dv.AyEkle(Tr.Bugun(), -25);
            // This nozzle is deliberately saved with `yeniSahip` as customer, so the later check
            // can prove the pump's customer overrides it.
            app.Kaydet("olcu_aleti", new Kayit
            {
                ["musteri_id"] = yeniSahip, ["alet_turu_id"] = sayacTur.Id, ["ust_alet_id"] = pompa,
                ["tabanca_no"] = 1, ["seri_no"] = "TAB-T1", ["son_muayene_tarihi"] = gecmis, ["birim"] = "l",
            }, null, null, Sessiz);
            // Only this nozzle's id is kept, because it is the one whose due date the pump must
            // mirror.
            var t2 = app.Kaydet("olcu_aleti", new Kayit
            {
                ["musteri_id"] = mid, ["alet_turu_id"] = sayacTur.Id, ["ust_alet_id"] = pompa,
                ["tabanca_no"] = 2, ["seri_no"] = "TAB-T2", ["son_muayene_tarihi"] = cokGecmis, ["birim"] = "l",
            }, null, null, Sessiz);
            // The first nozzle's id was not kept, so it is found again by its serial.
            app.Dogrula(app.Db.DegerTam("SELECT `musteri_id` FROM `olcu_aleti` WHERE `seri_no` = ?", "TAB-T1") == mid,
                "Tabanca pompanın müşterisini devralmalı");
            var p = app.Bul("olcu_aleti", pompa);
            app.Dogrula(p.Metin("muayene_durumu") == "gecikmis"
                && p.Metin("sonraki_muayene_tarihi") == app.Bul("olcu_aleti", t2).Metin("sonraki_muayene_tarihi"),
                "Pompa durumu en kötü tabancadan (gecikmiş) ve en yakın vadeden gelmeli, bulunan: " + p.Metin("muayene_durumu"));
        });

        // Each MPE check compares within 1e-9 instead of with `==`, so decimal scale differences
        // such as 0.020 versus 0.02 do not matter.
        d.Test("Tartı hata sınırı (OIML R76), ölçüm sonucu ve muayeneye hazırlık", app =>
        {
            // R76-1:2006 Tablo 6 — Sınıf III, 500 < n ≤ 2000 → 1,0e; 2000 < n ≤ 10000 → 1,5e.
            app.Dogrula(Math.Abs(Dv.MpeTarti(4.0m, 0.01m, "iii", 1m).Value - 0.005m) < 0.000000001m, "Sınıf III, n = 400: 0,5e olmalı");
            // n = Max / e = 15 / 0.01 = 1500, which falls in the 1e band: 0.01. The last argument
            // 2 doubles it to 0.02.
            app.Dogrula(Math.Abs(Dv.MpeTarti(15.0m, 0.01m, "iii", 2m).Value - 0.02m) < 0.000000001m, "Sınıf III, n = 1500, kullanımda: 2 × 1e olmalı");
            app.Dogrula(Math.Abs(Dv.MpeTarti(30.0m, 0.01m, "iii", 2m).Value - 0.03m) < 0.000000001m, "Sınıf III, n = 3000, kullanımda: 2 × 1,5e olmalı");
            // Class II with n = 600 / 0.01 = 60000 must give 1.5e = 0.015.
            app.Dogrula(Math.Abs(Dv.MpeTarti(600.0m, 0.01m, "ii", 1m).Value - 0.015m) < 0.000000001m, "Sınıf II, n = 60000: 1,5e olmalı");
            app.Dogrula(Math.Abs(Dv.MpeTarti(15.0m, 0.1m, "iiii", 1m).Value - 0.1m) < 0.000000001m, "Sınıf IIII, n = 150: 1e olmalı");
            // Worked example: 10.0 + 0.01/2 − 0.004 − 10.0 = 0.001. A null result becomes 0
            // through `??` and fails the check.
            app.Dogrula(Math.Abs((Dv.HataHesapla(new Kayit { ["gosterge"] = 10.0m, ["yuk"] = 10.0m,
                ["ek_agirlik"] = 0.004m, ["e_degeri"] = 0.01m }) ?? 0m) - 0.001m) < 0.000000001m,
                "Değişim noktası: E = I + e/2 − ΔL − L = 0,001 olmalı");

            // A scale due in two months, with its own new customer; `muayeneci` is simply the
            // lowest-id system user.
            var (a, tur, mid) = TartiAleti(app, "MPE-TEST-1", 2);
            var muayeneci = Yonetici(app);
            var muhur = ZimmetliMuhur(app, muayeneci);
            // Seal use is only valid from the technician's own stock, so the test needs an issued
            // seal held by that same user.
            app.Dogrula(muhur > 0, "Test için yöneticinin zimmetinde mühür olmalı");
            // Test points for in-service use are generated from the device and its type, then
            // filled with readings by `OlcumDoldur`.
            var satirlar = Dv.OlcumDoldur(Dv.TestNoktalari(app, a, tur, "kullanim", false), 0.6m);
            app.Dogrula(satirlar.Count >= 10, "Tartı şablonu sıfır, min, 500e, Max/2, Max, 4 eksantrik ve 3 tekrar noktası üretmeli");

            // The "ayar" work type breaks the seal, which is why a new seal id is supplied. The
            // `mpe_carpani` value "kullanim" selects in-service limits.
            var servis = app.Kaydet("servis_kaydi", new Kayit
            {
                ["olcu_aleti_id"] = a.Id, ["teknisyen"] = muayeneci, ["islem_tarihi"] = Tr.Simdi(),
                ["islem_turleri"] = "kontrol,ayar", ["yeni_muhur_id"] = muhur,
                ["etalon1_id"] = Dv.EtalonOner(app, tur, a, muayeneci), ["mpe_carpani"] = "kullanim",
            }, null, satirlar, Sessiz);
            var sonuc = app.Bul("servis_kaydi", servis);
            app.Dogrula(sonuc.Metin("genel_sonuc") == "uygun" && sonuc.Tam("muayeneye_hazir") == 1,
                "Sınır içindeki ölçümlerle sonuç uygun ve muayeneye hazır olmalı, bulunan: " + sonuc.Metin("genel_sonuc"));
            // The application deadline is today plus the `tamir_sonrasi_basvuru_gun` setting, with
            // 15 passed as the fallback argument.
            app.Dogrula(sonuc.Metin("basvuru_son_tarih") == Tr.TarihEkle(Tr.Bugun(), (int)app.SektorAyarTam("tamir_sonrasi_basvuru_gun", 15), "day"),
                "Mühür kıran ayarda başvuru son tarihi atanmalı");
            // Device and seal are re-read after the service save, because the save is what is
            // expected to update both.
            var yenilenen = app.Bul("olcu_aleti", a.Id);
            var muhurKaydi = app.Bul("muhur", muhur);
            app.Dogrula(yenilenen.Metin("muayene_durumu") == "tamir_sonrasi"
                && yenilenen.Metin("mevcut_muhur_no") == muhurKaydi.Metin("muhur_no"),
                "Alet \"tamir sonrası başvuru bekliyor\" olmalı ve mevcut mühür güncellenmeli");
            app.Dogrula(muhurKaydi.Metin("durum") == "kullanildi" && muhurKaydi.Tam("olcu_aleti_id") == a.Id,
                "Mühür kullanıldı olarak alete işlenmeli");

            // Sınırı aşan tekrar noktasıyla sonuç uygun değil, muayeneye hazır değil.
            var sinirli = app.Kalemler("servis_kaydi", servis).Max(x => x.Ondalik("mpe"));
            app.Dogrula(Math.Abs(sinirli - 0.03m) < 0.000000001m, "Max (30 kg) noktasında izin verilen hata 0,03 kg olmalı, bulunan: " + Tr.SayiKisa(sinirli, 6));
            // Same points, but `OlcumDoldur` gets an extra argument 4, and the result must fail.
            var satirlar2 = Dv.OlcumDoldur(Dv.TestNoktalari(app, a, tur, "kullanim", false), 0.6m, 4);
            // Only "kontrol" is done, so no seal is given. `muayeneye_hazir` is requested as 1 to
            // show the failing result overrides it to 0.
            var servis2 = app.Kaydet("servis_kaydi", new Kayit
            {
                ["olcu_aleti_id"] = a.Id, ["teknisyen"] = muayeneci, ["islem_tarihi"] = Tr.Simdi(),
                ["islem_turleri"] = "kontrol", ["muayeneye_hazir"] = 1,
                ["etalon1_id"] = Dv.EtalonOner(app, tur, a, muayeneci),
            }, null, satirlar2, Sessiz);
            var sonuc2 = app.Bul("servis_kaydi", servis2);
            app.Dogrula(sonuc2.Metin("genel_sonuc") == "uygun_degil" && sonuc2.Tam("muayeneye_hazir") == 0,
                "Sınır dışı ölçümde sonuç \"uygun değil\" ve muayeneye hazır = hayır olmalı");
        });

        d.Test("Mühür, etalon ve teknisyen yetki kilitleri", app =>
        {
            var (a, tur, _) = TartiAleti(app, "KILIT-TEST-1", 3);
            var muayeneci = Yonetici(app);
            var etalon = Dv.EtalonOner(app, tur, a, muayeneci);
            // Shared base service record. Each case below layers its own fields over it with
            // `Birles`.
            var temel = new Kayit { ["olcu_aleti_id"] = a.Id, ["teknisyen"] = muayeneci, ["islem_tarihi"] = Tr.Simdi(), ["etalon1_id"] = etalon };
            var satirlar = Dv.OlcumDoldur(Dv.TestNoktalari(app, a, tur, "kullanim", false), 0.5m);

            // The "ayar" work type without a `yeni_muhur_id` must be refused with a message
            // mentioning the seal.
            var mesaj = HataBekle(app, () => app.Kaydet("servis_kaydi", Birles(temel, new Kayit { ["islem_turleri"] = "ayar" }),
                null, satirlar, Sessiz), "Ayarda mühürsüz kayıt engellenmeli");
            app.Dogrula(mesaj.Contains("mühür"), "Mühür zorunluluğu mesajı beklenirdi: " + mesaj);

            // A seal issued to another technician, offered by `muayeneci`, must fail the custody
            // check.
            var baskasiMuhuru = ZimmetliMuhur(app, Kullanici(app, "teknisyen2@demo.local"));
            mesaj = HataBekle(app, () => app.Kaydet("servis_kaydi", Birles(temel, new Kayit { ["islem_turleri"] = "ayar", ["yeni_muhur_id"] = baskasiMuhuru }),
                null, satirlar, Sessiz), "Başka teknisyenin mührü kullanılamamalı");
            app.Dogrula(mesaj.Contains("zimmetinde"), "Zimmet mesajı beklenirdi: " + mesaj);

            // Lowest-id seal already marked used; it must be refused even though the rest of the
            // record is valid.
            var kullanilmis = app.Db.DegerTam("SELECT `id` FROM `muhur` WHERE `durum` = 'kullanildi' ORDER BY `id` LIMIT 1");
            HataBekle(app, () => app.Kaydet("servis_kaydi", Birles(temel, new Kayit { ["islem_turleri"] = "ayar", ["yeni_muhur_id"] = kullanilmis }),
                null, satirlar, Sessiz), "Kullanılmış mühür ikinci kez takılamamalı");

            // The etalon must still be in use while its validity end is before today, so only the
            // date lock can reject it.
            var suresiGecmis = app.Db.DegerTam("SELECT `id` FROM `referans_ekipman` WHERE `gecerlilik_bitis` < ? AND `durum` = 'kullanimda' LIMIT 1", Tr.Bugun());
            app.Dogrula(suresiGecmis > 0, "Demo verisinde süresi geçmiş etalon olmalı");
            // The work type is "kontrol", so the seal rule does not fire first and the etalon lock
            // is isolated.
            mesaj = HataBekle(app, () => app.Kaydet("servis_kaydi", Birles(new Kayit { ["etalon1_id"] = suresiGecmis, ["islem_turleri"] = "kontrol" }, temel),
                null, satirlar, Sessiz), "Süresi geçmiş etalonla kayıt engellenmeli");
            app.Dogrula(mesaj.Contains("Etalon kilidi"), "Etalon kilidi mesajı beklenirdi: " + mesaj);

            // Yetkisi olmayan teknisyen gerekçe yazmadan servis kaydı açamaz.
            var kopru = app.Listele("olcu_aleti", new Kosul { ["seri_no"] = "ESK-60-19044" }, null, 1)[0];
            var hakan = Kullanici(app, "teknisyen2@demo.local");
            // No measurement lines are passed. The authorisation lock must reject the record
            // before any measurement rule matters.
            mesaj = HataBekle(app, () => app.Kaydet("servis_kaydi", new Kayit
            {
                ["olcu_aleti_id"] = kopru.Id, ["teknisyen"] = hakan, ["islem_tarihi"] = Tr.Simdi(),
                ["islem_turleri"] = "kontrol",
            }, null, new List<Kayit>(), Sessiz), "Yetkisiz teknisyen servis kaydı açamamalı");
            app.Dogrula(mesaj.Contains("yetki kilidi"), "Yetki kilidi mesajı beklenirdi: " + mesaj);
            // The same record plus a written justification in `yetki_asim_gerekcesi` must be
            // accepted and return a positive id.
            var izinli = app.Kaydet("servis_kaydi", new Kayit
            {
                ["olcu_aleti_id"] = kopru.Id, ["teknisyen"] = hakan, ["islem_tarihi"] = Tr.Simdi(),
                ["islem_turleri"] = "kontrol", ["yetki_asim_gerekcesi"] = "Teknik sorumlu gözetiminde ön kontrol",
            }, null, new List<Kayit>(), Sessiz);
            app.Dogrula(izinli > 0, "Gerekçe yazılınca teknik sorumlu kilidi aşabilmeli");
        });

        d.Test("Muayene başvurusu: çift başvuru engeli, uygun sonuç vadeyi yeniler, ret tamir iş emri açar", app =>
        {
            // The default `vadeAy` of 1 makes this device due next month. The second and third
            // devices share its customer.
            var (a1, tur, mid) = TartiAleti(app, "MB-TEST-1");
            var a2 = TartiAleti(app, "MB-TEST-2", musteriId: mid).alet;
            // A due date 20 months away means the device is not due, and no ready service record
            // exists for it.
            var gecerli = TartiAleti(app, "MB-TEST-3", vadeAy: 20, musteriId: mid).alet;
            app.Dogrula(a1.Metin("muayene_durumu") == "yaklasan", "Vadesine 1 ay kalan alet \"yaklaşan\" olmalı");
            // Two lines of 120 each must total 240 in `harc_toplam`.
            var bid = app.Kaydet("muayene_basvuru", TestBasvurusu(), null, new[] { BasvuruKalemi(a1), BasvuruKalemi(a2) }, Sessiz);
            app.Dogrula(Math.Abs(app.Bul("muayene_basvuru", bid).Ondalik("harc_toplam") - 240m) < 0.01m, "Harç toplamı kalemlerden hesaplanmalı");

            // a1 is already in the open application saved above, so a second application with it
            // must fail.
            var mesaj = HataBekle(app, () => app.Kaydet("muayene_basvuru", TestBasvurusu(), null, new[] { BasvuruKalemi(a1) }, Sessiz),
                "Aynı alet iki açık başvuruda olamamalı");
            app.Dogrula(mesaj.Contains("açık başvuruda"), "Çift başvuru mesajı beklenirdi: " + mesaj);
            HataBekle(app, () => app.Kaydet("muayene_basvuru", TestBasvurusu(), null, new[] { BasvuruKalemi(gecerli) }, Sessiz),
                "Vadesi gelmemiş ve hazır servis kaydı olmayan alet başvuruya eklenmemeli");

            var bugun = Tr.Bugun();
            var sonuclar = new List<Kayit>();
            // Builds one result per existing application line, carrying the line's id. a1 passes
            // with this year's stamp, and every other line is rejected with a reason.
            foreach (var kalem in app.Kalemler("muayene_basvuru", bid))
            {
                var uygun = kalem.Tam("olcu_aleti_id") == a1.Id;
                sonuclar.Add(new Kayit
                {
                    ["id"] = kalem.Id, ["olcu_aleti_id"] = kalem["olcu_aleti_id"],
                    ["muayene_turu"] = "periyodik", ["harc"] = 120,
                    ["sonuc"] = uygun ? "uygun" : "ret",
                    ["muayene_tarihi"] = bugun,
                    ["damga_yili"] = uygun ? Saat.Simdi.Year.ToString(Inv) : null,
                    ["ret_nedeni"] = uygun ? null : "Tekrarlanabilirlik sınırı aşıldı",
                });
            }
            // The request asks for "muayene_yapildi", but the check expects "sonuclar_islendi",
            // which the save must set once every line has a result.
            app.Kaydet("muayene_basvuru", new Kayit { ["durum"] = "muayene_yapildi" }, bid, sonuclar, Sessiz);
            app.Dogrula(app.Bul("muayene_basvuru", bid).Metin("durum") == "sonuclar_islendi",
                "Tüm sonuçlar girilince başvuru \"sonuçlar işlendi\" olmalı");

            var yenilenen = app.Bul("olcu_aleti", a1.Id);
            app.Dogrula(yenilenen.Metin("son_muayene_tarihi") == bugun
                && yenilenen.Metin("sonraki_muayene_tarihi") == Dv.AyEkle(bugun, (int)tur.Tam("periyot_ay"))
                && yenilenen.Metin("muayene_durumu") == "gecerli",
                "Uygun alette vade yenilenmeli, bulunan: " + yenilenen.Metin("sonraki_muayene_tarihi") + " / " + yenilenen.Metin("muayene_durumu"));
            // `a1` was fetched before the results were saved, so its due date is the old one that
            // must now sit in `onceki_vade`.
            app.Dogrula(yenilenen.Metin("onceki_vade") == a1.Metin("sonraki_muayene_tarihi")
                && Cevir.Tam(yenilenen["son_damga_yili"]) == Saat.Simdi.Year, "Önceki vade ve damga yılı saklanmalı");

            var arizali = app.Bul("olcu_aleti", a2.Id);
            app.Dogrula(arizali.Metin("durum") == "arizali" && arizali.Metin("muayene_durumu") == "ret",
                "Reddedilen alet arızalı ve \"ret\" olmalı, bulunan: " + arizali.Metin("durum") + " / " + arizali.Metin("muayene_durumu"));
            // The rejected line itself records the id of the repair work order opened for it.
            var isEmri = app.Db.DegerTam("SELECT `ret_is_emri_id` FROM `basvuru_kalem` WHERE `muayene_basvuru_id` = ? AND `olcu_aleti_id` = ?", bid, a2.Id);
            app.Dogrula(isEmri > 0 && app.Bul("is_emri", isEmri).Metin("tur") == "ret_sonrasi_tamir",
                "Ret için tamir iş emri taslağı açılmalı");

            // Once results are processed, deleting the application must be blocked.
            HataBekle(app, () => app.Sil("muayene_basvuru", bid), "Sonuçları işlenmiş başvuru silinememeli");
        });

        d.Test("Ticari ileti kuralı, iskonto ve harç kuralları, teklif kabulünde iş emri", app =>
        {
            // Ret hakkı kullanmış müşteriye ve onayı olmayan gerçek kişiye ticari ileti gönderilemez; fiyat geçmeyen yasal hatırlatma gider.
            var ret = app.Kaydet("musteri", new Kayit { ["unvan"] = "Test Reddeden Esnaf", ["musteri_turu"] = "market", ["tacir_mi"] = 1, ["ticari_ileti_ret"] = 1 }, null, null, Sessiz);
            // A private person (`tacir_mi` = 0) with no commercial-message consent.
            var kisi = app.Kaydet("musteri", new Kayit { ["unvan"] = "Test Gerçek Kişi", ["musteri_turu"] = "taksi", ["tacir_mi"] = 0, ["ticari_ileti_onay"] = 0 }, null, null, Sessiz);
            // Saves a sent 30-day reminder for a customer with the given message nature and
            // channel, and returns its id.
            long Hatirlatma(long mid, string nitelik, string kanal) => app.Kaydet("hatirlatma", new Kayit
            {
                ["musteri_id"] = mid, ["tur"] = "vade_30", ["ileti_niteligi"] = nitelik, ["kanal"] = kanal,
                ["sonuc"] = "gonderildi",
            }, null, null, Sessiz);
            HataBekle(app, () => Hatirlatma(ret, "ticari", "sms"), "Ret hakkını kullanan müşteriye ticari SMS gönderilmemeli");
            HataBekle(app, () => Hatirlatma(kisi, "ticari", "whatsapp"), "Onayı olmayan gerçek kişiye ticari ileti gönderilmemeli");
            // The same two customers must accept "bilgilendirme" messages, so only the "ticari"
            // nature is blocked.
            app.Dogrula(Hatirlatma(ret, "bilgilendirme", "sms") > 0 && Hatirlatma(kisi, "bilgilendirme", "whatsapp") > 0,
                "Fiyatsız yasal hatırlatma gönderilebilmeli");

            // Ofis kullanıcısı iskonto sınırını aşamaz, harç kalemi KDV'siz girer; kabul edilen teklif iş emrine dönüşür.
            var (a, tur, mid) = TartiAleti(app, "TKL-TEST-1", 2);
            var hizmet = app.Bul("urun_hizmet", tur.Tam("servis_hizmet_id"));
            var harc = app.Listele("urun_hizmet", new Kosul { ["tur"] = "harc" }, "id ASC", 1)[0];
            // Looks up the office user by email or user name. The current user is saved so the
            // session can be restored in `finally`, even when a check throws.
            var ofis = app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `eposta` = ? OR `kullanici_adi` = ? ORDER BY `id` LIMIT 1", "ofis@demo.local", "ofis");
            var onceki = app.Kimlik.Kullanici;
            app.Kimlik.OturumAc(ofis);
            try
            {
                // Builds a quote line for the device's service item. Keys in `ek` win over these
                // defaults, as in `Birles`.
                Kayit Kalem(Kayit ek) => Birles(ek, new Kayit
                {
                    ["urun_hizmet_id"] = hizmet.Id, ["olcu_aleti_id"] = a.Id, ["aciklama"] = "Muayene hazırlığı",
                    ["miktar"] = 1, ["birim_fiyat"] = hizmet["birim_fiyat"], ["iskonto_yuzde"] = 0, ["kdv_orani"] = 20,
                });
                // A 15 percent discount must be refused for the office user, while 10 percent is
                // accepted further down, so the limit lies between them.
                HataBekle(app, () => app.Kaydet("teklif", new Kayit { ["musteri_id"] = mid, ["tarih"] = Tr.Bugun() },
                    null, new[] { Kalem(new Kayit { ["iskonto_yuzde"] = 15 }) }, Sessiz), "Ofis kullanıcısı sınırı aşan iskonto veremez");
                // A fee line carrying 20 percent VAT must be refused; the accepted quote below
                // gives it 0.
                HataBekle(app, () => app.Kaydet("teklif", new Kayit { ["musteri_id"] = mid, ["tarih"] = Tr.Bugun() },
                    null, new[] { Kalem(new Kayit { ["urun_hizmet_id"] = harc.Id, ["birim_fiyat"] = 120, ["kdv_orani"] = 20 }) }, Sessiz),
                    "Harç kalemine KDV uygulanmamalı");
                // The fee line explicitly sets `olcu_aleti_id` to null. `Birles` keeps a key
                // present on the left even when its value is null, so the default device id is not
                // applied.
                var tid = app.Kaydet("teklif", new Kayit { ["musteri_id"] = mid, ["tarih"] = Tr.Bugun() }, null, new[]
                {
                    Kalem(new Kayit { ["iskonto_yuzde"] = 10 }),
                    Kalem(new Kayit { ["urun_hizmet_id"] = harc.Id, ["olcu_aleti_id"] = null, ["aciklama"] = "Muayene harcı", ["birim_fiyat"] = 120, ["kdv_orani"] = 0 }),
                }, Sessiz);
                var teklif = app.Bul("teklif", tid);
                // Worked example: with a unit price of 500, net = 450 + 120 = 570. The grand total
                // adds VAT only on the service line, 450 × 0.2 = 90, giving 660.
                var net = Dv.Yuvarla(hizmet.Ondalik("birim_fiyat") * 0.9m + 120, 2);
                app.Dogrula(Math.Abs(teklif.Ondalik("net_toplam") - net) < 0.01m
                    && Math.Abs(teklif.Ondalik("genel_toplam") - (net + Dv.Yuvarla(hizmet.Ondalik("birim_fiyat") * 0.9m * 0.2m, 2))) < 0.02m,
                    "Teklif toplamları (iskonto, KDV'siz harç) doğru olmalı");
                // Validity date is today plus the `teklif_gecerlilik_gun` setting, with 15 as the
                // fallback argument.
                app.Dogrula(teklif.Metin("gecerlilik_tarihi") == Tr.TarihEkle(Tr.Bugun(), (int)app.SektorAyarTam("teklif_gecerlilik_gun", 15), "day"),
                    "Geçerlilik tarihi ayardan atanmalı");

                // Accepting the quote must create a work order with both lines and the same grand
                // total.
                app.Kaydet("teklif", new Kayit { ["durum"] = "kabul" }, tid, null, Sessiz);
                var ie = app.Bul("teklif", tid).Tam("is_emri_id");
                app.Dogrula(ie > 0 && app.Kalemler("is_emri", ie).Count == 2
                    && Math.Abs(app.Bul("is_emri", ie).Ondalik("genel_toplam") - teklif.Ondalik("genel_toplam")) < 0.01m,
                    "Kabul edilen teklif kalemleriyle iş emrine dönüşmeli");
                // A work order cannot jump straight to "kapandi" without an invoice.
                HataBekle(app, () => app.Kaydet("is_emri", new Kayit { ["durum"] = "kapandi" }, ie, null, Sessiz),
                    "Fatura kesilmeden iş emri kapatılamamalı");
                // Completing the order must prepare draft invoice data and raise the balance of
                // this test's own new customer by exactly the quote total.
                app.Kaydet("is_emri", new Kayit { ["durum"] = "tamamlandi" }, ie, null, Sessiz);
                app.Dogrula(app.Bul("is_emri", ie).Metin("fatura_durumu") == "taslak_hazir"
                    && Math.Abs(Dv.MusteriBakiye(app, mid) - teklif.Ondalik("genel_toplam")) < 0.01m,
                    "Tamamlanan iş emri fatura verisine düşmeli ve cari borç doğurmalı");
            }
            finally
            {
                // The previous session is restored only when there was one.
                if (onceki != null) app.Kimlik.OturumAc(onceki);
            }
        });

        d.Test("Vade radarından toplu teklif ve dönüşüm", app =>
        {
            // Two devices of one customer, due in one and two months, both fall inside the 90-day
            // radar window.
            var (_, tur, mid) = TartiAleti(app, "TOPLU-TEST-1", vadeAy: 1);
            TartiAleti(app, "TOPLU-TEST-2", vadeAy: 2, musteriId: mid);
            // `Gecikmis` = true also lets overdue devices through, and `Musteri` limits the result
            // to this customer's group.
            var gruplar = Dv.Radar(app, new Dv.RadarSuzgeci { Bas = Tr.Bugun(), Bit = Tr.TarihEkle(Tr.Bugun(), 90, "day"), Gecikmis = true, Musteri = mid });
            // Expected revenue is two devices times the per-device revenue of their shared type.
            app.Dogrula(gruplar.TryGetValue(mid, out var grup)
                && grup.Aletler.Count == 2 && Math.Abs(grup.Ciro - 2 * Dv.AletCiro(app, tur)) < 0.01m,
                "Radar müşterinin iki aletini ve beklenen ciroyu göstermeli");

            // Returns the created quote ids and how many devices were skipped.
            var (teklifler, atlanan) = Dv.TopluTeklif(app, gruplar[mid].Aletler, "vade_radari", null);
            app.Dogrula(teklifler.Count == 1 && atlanan == 0, "Müşteri başına tek teklif oluşmalı");
            var kalemler = app.Kalemler("teklif", teklifler[0]);
            var harclar = kalemler.Where(k => k.Ondalik("kdv_orani") == 0m).ToList();
            // Two service lines plus one VAT-free fee line with quantity 2, because both devices
            // share one type.
            app.Dogrula(kalemler.Count == 3 && harclar.Count == 1 && harclar[0].Ondalik("miktar") == 2,
                "Alet başına hizmet satırı ve tür başına (2 adet) KDV'siz harç satırı olmalı");

            // Running the same devices again must create nothing and report both as skipped,
            // because they already sit in an open quote.
            var (ikinci, ikinciAtlanan) = Dv.TopluTeklif(app, gruplar[mid].Aletler, "vade_radari", null);
            app.Dogrula(ikinci.Count == 0 && ikinciAtlanan == 2, "Açık teklifteki aletler ikinci kez teklife girmemeli");

            // The conversion funnel over the last 180 days depends on demo data, and cannot show
            // more passing results than incoming ones.
            var huni = Dv.Donusum(app, Tr.TarihEkle(Tr.Bugun(), -180, "day"), Tr.Bugun());
            app.Dogrula(huni.Gelen > 0 && huni.Uygun > 0 && huni.Uygun <= huni.Gelen,
                "Demo verisinde son 180 günün dönüşüm hunisi dolu olmalı");
        });
    }

    // Engellenmesi beklenen işlemi çalıştırır ve hata mesajını döndürür; işlem engellenmezse test başarısız olur.
    static string HataBekle(Uygulama app, Action fn, string aciklama)
    {
        // Validation errors are caught first and their field messages are joined with spaces.
        // Other business errors give their `Message`, and any other exception type propagates.
        try { fn(); }
        catch (DogrulamaHatasi h) { return string.Join(" ", h.Hatalar.Values); }
        catch (Hata h) { return h.Message; }
        // Reached only when `fn` finished without an error, which fails the test. The empty return
        // then lets the caller's `Contains` checks fail as well.
        app.Dogrula(false, aciklama + " (iş kuralı engellemedi)");
        return string.Empty;
    }

    /// <summary>
    /// Creates a fresh scale, plus a new customer unless `musteriId` is given, and returns the
    /// stored device row, its type and the customer id.
    /// </summary>
    static (Kayit alet, Kayit tur, long musteriId) TartiAleti(Uygulama app, string seri, int vadeAy = 1, long? musteriId = null)
    {
        var tur = app.Listele("alet_turu", new Kosul { ["kategori"] = "tarti", ["varsayilan_sinif"] = "iii",
            ["vade_hesap"] = "tarih_bazli" }, "id ASC", 1)[0];
        var mid = musteriId ?? app.Kaydet("musteri", new Kayit
        {
            ["unvan"] = "Test Market " + seri, ["musteri_turu"] = "market", ["tacir_mi"] = 1,
            ["ilce"] = "Osmangazi", ["il"] = "Bursa", ["telefon"] = "05550001122",
        }, null, null, Sessiz);
        // Worked example: with `periyot_ay` = 24 and `vadeAy` = 1, the last inspection is set 23
        // months back, so last plus period lands one month from today.
        var kayitTarihi = Dv.AyEkle(Tr.Bugun(), vadeAy - (int)tur.Tam("periyot_ay"));
        var alet = app.Kaydet("olcu_aleti", new Kayit
        {
            ["musteri_id"] = mid, ["alet_turu_id"] = tur.Id, ["marka"] = "Baster", ["seri_no"] = seri,
            ["son_muayene_tarihi"] = kayitTarihi, ["birim"] = "kg",
            ["max_kapasite"] = 30, ["min_kapasite"] = 0.2m, ["e_degeri"] = 0.01m, ["dogruluk_sinifi"] = "iii",
        }, null, null, Sessiz);
        return (app.Bul("olcu_aleti", alet), tur, mid);
    }

    /// <summary>
    /// Matches a user either by email or by the part before '@' used as user name, taking the
    /// lowest id.
    /// </summary>
    static long Kullanici(Uygulama app, string eposta) => app.Db.DegerTam(
        "SELECT `id` FROM `sistem_kullanici` WHERE `eposta` = ? OR `kullanici_adi` = ? ORDER BY `id` LIMIT 1",
        eposta, eposta.Split('@')[0]);
    /// <summary>
    /// Takes the lowest-id system user, used in these tests as the inspector and technician.
    /// </summary>
    static long Yonetici(Uygulama app) => app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` ORDER BY `id` LIMIT 1");
    /// <summary>
    /// Returns the issued seal held by the given user with the highest `muhur_no`.
    /// </summary>
    static long ZimmetliMuhur(Uygulama app, long uid) => app.Db.DegerTam(
        "SELECT `id` FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ? ORDER BY `muhur_no` DESC LIMIT 1", uid);
    /// <summary>
    /// Keys from the left record win and the right record only fills in what is missing. Callers
    /// put the overriding values first, as in the lock test where an expired etalon replaces the
    /// one in temel.
    /// </summary>
    static Kayit Birles(Kayit sol, Kayit sag)
    {
        var sonuc = sol.Kopya();
        // Only missing keys are copied from the right, so a key present on the left with a null
        // value still blocks the right's value.
        foreach (var (k, v) in sag)
            if (!sonuc.ContainsKey(k)) sonuc[k] = v;
        return sonuc;
    }

    /// <summary>
    /// A pending periodic inspection line for one device with a fixed fee of 120, the value the 240
    /// total check relies on.
    /// </summary>
    internal static Kayit BasvuruKalemi(Kayit a) => new()
    {
        ["olcu_aleti_id"] = a.Id, ["muayene_turu"] = "periyodik", ["harc"] = 120,
        ["sonuc"] = "bekliyor",
    };

    /// <summary>
    /// Application header already in "basvuruldu" status. Its lines are passed separately to
    /// `Kaydet`.
    /// </summary>
    internal static Kayit TestBasvurusu() => new()
    {
        ["muayene_kurumu"] = "il_mudurlugu", ["kurum_adi"] = "Test İl Müdürlüğü",
        ["il"] = "Bursa", ["ilce"] = "Osmangazi", ["durum"] = "basvuruldu",
    };
}
