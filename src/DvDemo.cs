/*
 * Seeds a demo database for a measuring-instrument service business through one Yukle call. It
 * first saves the settings, users, catalog, instrument types, staff, customers, instruments,
 * reference equipment and seals, in that order. The ids returned by each save are kept in local
 * dictionaries under short keys (u, tr, m, a, i), and later steps reach earlier records only
 * through those keys, so the blocks must stay in this order. The scenarios for work orders,
 * service records, inspection applications, offers, reminders and payments then move records
 * through their states by calling Kaydet again with a returned id and new status fields. Every
 * date is derived from one captured bugun through the local Tarih and Zaman helpers. Birles merges
 * field sets so that the first value for a field wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CY.Veri;
using static CY.Veri.Demo;

namespace DamgaVakti;

/// <summary>
/// Demo verileri: firma ayarları, personel, müşteriler, ölçü aletleri, etalonlar, mühürler, iş emirleri,
/// muayene başvuruları, teklifler, hatırlatmalar ve tahsilatlar.
/// </summary>
public static class DvDemo
{
    /// <summary>
    /// Invariant culture keeps numbers that are written into text fields free of locale formatting.
    /// Examples are imal_yili, the random type approval suffixes and the two-digit hours and
    /// minutes of reminders.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Passed as the last argument of every Kaydet call in this class.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Builds the whole demo data set in one pass, with app as the only target for writes. The
    /// local functions at the bottom capture app, bugun and the key dictionaries. Each helper can
    /// therefore be called only after the dictionaries it reads have been filled; for example,
    /// AletEkle needs both tr and m.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        #region Alet şablonları

        // Template for a small class iii scale measured in kg. Each call draws a fresh random type
        // approval number. Only instruments made in 2025 or later get garanti_bitis, set 200 days
        // after today. Among the calls below only t5 (2025) qualifies, and all the others store
        // null.
        Kayit Terazi(string sube, string marka, string model, string seri, int yil) => new()
        {
            ["sube_adi"] = sube, ["marka"] = marka, ["model"] = model, ["seri_no"] = seri,
            ["imal_yili"] = yil.ToString(Inv), ["tip_onay_no"] = "TR-T" + Sayi(1000, 9999).ToString(Inv),
            ["birim"] = "kg", ["max_kapasite"] = 30, ["min_kapasite"] = 0.2m, ["e_degeri"] = 0.01m,
            ["dogruluk_sinifi"] = "iii", ["garanti_bitis"] = yil >= 2025 ? Tr.TarihEkle(Tr.Bugun(), 200) : null
        };

        // Platform baskül: birim kg
        Kayit Baskul(string sube, string marka, string seri, int yil) => new()
        {
            ["sube_adi"] = sube, ["marka"] = marka, ["model"] = "Platform 600", ["seri_no"] = seri,
            ["imal_yili"] = yil.ToString(Inv), ["tip_onay_no"] = "TR-T" + Sayi(1000, 9999).ToString(Inv),
            ["birim"] = "kg", ["max_kapasite"] = 600, ["min_kapasite"] = 4, ["e_degeri"] = 0.2m,
            ["dogruluk_sinifi"] = "iii"
        };

        // Every jeweller scale shares the same fixed year, approval number, class ii and capacity
        // range. Only the branch label and the serial number differ between calls.
        Kayit Kuyumcu(string sube, string seri) => new()
        {
            ["sube_adi"] = sube, ["marka"] = "Ohaus", ["model"] = "Pioneer PX622", ["seri_no"] = seri,
            ["imal_yili"] = "2019", ["tip_onay_no"] = "T2774", ["birim"] = "g", ["max_kapasite"] = 620,
            ["min_kapasite"] = 0.5m, ["e_degeri"] = 0.01m, ["dogruluk_sinifi"] = "ii"
        };

        // sube_adi is fixed in this template. Callers that need another site put an override
        // record in front of it with Birles, because the first value wins there.
        Kayit Kopru(string seri, int yil) => new()
        {
            ["sube_adi"] = "Fabrika girişi", ["marka"] = "Esit", ["model"] = "Köprü kantarı 18 m",
            ["seri_no"] = seri, ["imal_yili"] = yil.ToString(Inv), ["tip_onay_no"] = "TR-T" + Sayi(1000, 9999).ToString(Inv),
            ["birim"] = "kg", ["max_kapasite"] = 60000, ["min_kapasite"] = 400, ["e_degeri"] = 20, ["dogruluk_sinifi"] = "iii"
        };

        // Taximeter template keyed by plate instead of branch, and it has no capacity fields. The
        // model string is chosen from marka. Every unit starts on the older tariff code, which the
        // tariff-change scenario lists as eski_tarife.
        Kayit Taksi(string plaka, string seri, string marka) => new()
        {
            ["plaka"] = plaka, ["marka"] = marka, ["model"] = marka == "Taksitronik" ? "T-2000" : "Digitax F2",
            ["seri_no"] = seri, ["imal_yili"] = "2020", ["birim"] = "tl", ["tarife_kodu"] = "BUR-2025/1", ["dogruluk_sinifi"] = "k10"
        };
        #endregion

        // Read once, so every Tarih and Zaman value in the run is relative to the same day, even
        // if the run crosses midnight.
        string bugun = Tr.Bugun();

        // ---------- Firma ve personel ----------
        app.AyarYaz("firma_adi", "Nilüfer Ölçü Aletleri Servis Ltd. Şti.");
        app.AyarYaz("firma_telefon", "0224 443 18 27");
        app.AyarYaz("firma_eposta", "servis@olcuservis.example");
        app.AyarYaz("firma_adres", "Beşevler Küçük Sanayi Sitesi 12. Blok No: 8, Nilüfer / Bursa");
        app.AyarYaz("firma_vergi_dairesi", "Nilüfer");
        app.AyarYaz("sektor_yetki_belge_no", "SYB-16-0427");
        // İlk kullanıcı firma sahibi; yoksa teknik sorumlu sahip sayılır
        long sahip = app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` ORDER BY `id` LIMIT 1");
        // Each account is created with a role string. The returned ids then drive job assignment,
        // seal custody, reminder sending and payment collection below.
        long teknikK = app.KullaniciOlustur("Murat Kaya", "teknik@demo.local", "Demo1234", "teknik_sorumlu", "0532 418 22 10");
        long tekn1 = app.KullaniciOlustur("Emre Demir", "teknisyen@demo.local", "Demo1234", "teknisyen", "0533 207 41 85");
        long tekn2 = app.KullaniciOlustur("Hakan Yıldız", "teknisyen2@demo.local", "Demo1234", "teknisyen", "0535 664 09 32");
        long ofis = app.KullaniciOlustur("Selin Arslan", "ofis@demo.local", "Demo1234", "ofis", "0224 443 18 28");
        app.KullaniciOlustur("Gülay Şahin", "muhasebe@demo.local", "Demo1234", "muhasebe");
        // The query above runs before these accounts are created. A zero result therefore means no
        // earlier user was found, and the technical lead account stands in as owner. That same
        // equality also suppresses the separate owner personnel row below.
        if (sahip == 0) sahip = teknikK;

        // ---------- Hizmet ve parça kataloğu ----------
        var u = new Dictionary<string, long>();
        // Each row saves one catalog card and keeps its id under the code in u. A zero dealer or
        // contract price is stored as null. For example, the road fee Y-001 has no contract price,
        // and the fee pass-through HR-001 has neither price and 0 VAT. Only parca rows get a
        // random stock amount.
        foreach (var (kod, ad, tur, birim, fiyat, bayi, sozlesmeli, kdv) in new[] {
            ("H-001", "Elektronik terazi muayene hazırlığı ve ayarı", "hizmet", "alet", 750m, 650m, 600m, 20m),
            ("H-002", "Kuyumcu terazisi (sınıf II) muayene hazırlığı ve ayarı", "hizmet", "alet", 1100m, 950m, 900m, 20m),
            ("H-003", "Platform baskül muayene hazırlığı ve ayarı", "hizmet", "alet", 1400m, 1200m, 1150m, 20m),
            ("H-004", "Köprü kantarı muayene hazırlığı ve ayarı (60 t)", "hizmet", "alet", 9500m, 8500m, 8000m, 20m),
            ("H-005", "Akaryakıt sayacı (tabanca) muayene hazırlığı", "hizmet", "alet", 1250m, 1100m, 1000m, 20m),
            ("H-006", "LPG sayacı muayene hazırlığı", "hizmet", "alet", 1500m, 1300m, 1250m, 20m),
            ("H-007", "Taksimetre muayene hazırlığı ve mühürleme", "hizmet", "alet", 900m, 800m, 750m, 20m),
            ("H-008", "Taksimetre tarife programlama", "hizmet", "alet", 650m, 600m, 550m, 20m),
            ("H-010", "Arıza tespit ve tamir işçiliği", "hizmet", "saat", 1200m, 1100m, 1000m, 20m),
            ("Y-001", "Yol ücreti (il içi)", "yol", "adet", 600m, 500m, 0m, 20m),
            ("P-001", "Yük hücresi (load cell) 30 kg", "parca", "adet", 2800m, 2500m, 2400m, 20m),
            ("P-002", "Köprü kantarı yük hücresi 30 t", "parca", "adet", 16500m, 15000m, 14500m, 20m),
            ("P-003", "Pulser (darbe üreteci)", "parca", "adet", 4200m, 3800m, 3700m, 20m),
            ("P-004", "Terazi gösterge kartı", "parca", "adet", 1900m, 1700m, 1650m, 20m),
            ("HR-001", "Muayene harcı yansıtma", "harc", "alet", 150m, 0m, 0m, 0m),
        })
            u[kod] = app.Kaydet("urun_hizmet", new Kayit { ["kod"] = kod, ["ad"] = ad, ["tur"] = tur, ["birim"] = birim,
                ["birim_fiyat"] = fiyat, ["bayi_fiyat"] = bayi == 0 ? null : bayi, ["sozlesmeli_fiyat"] = sozlesmeli == 0 ? null : sozlesmeli,
                ["kdv_orani"] = kdv, ["stok_miktari"] = tur == "parca" ? Sayi(2, 12) : null, ["aktif"] = 1 }, null, null, S);

        // ---------- Alet türleri ----------
        var tr = new Dictionary<string, long>();
        // Shared checklist text with one item per line. The jeweller type appends one extra line
        // to it.
        const string tartiKontrol = "Libelle (su terazisi) ve ayaklar\nSıfırlama ve dara fonksiyonu\nGösterge, fiyat hesaplama ve yazıcı\nMühür, etiket ve damga yerinde mi\nKefe, gövde ve kablo hasarı";
        // (anahtar, ad, kategori, muayene_kurumu, periyot_ay, vade_hesap, hata_yontemi, varsayilan_sinif, ilk, nokta, hizmet, ucret, harc, sure_dk, kontrol)
        foreach (var (anahtar, ad, kategori, kurum, periyot, vade, test, sinif, ilk, nokta, hizmet, ucret, harc, sure, kontrol) in new (string, string, string, string, int, string, string, string, decimal?, int, string, decimal, decimal, int, string)[]
        {
            ("terazi", "Elektronik terazi sınıf III (≤ 30 kg)", "tarti", "il_mudurlugu", 24, "tarih_bazli", "tarti_e", "iii", null, 4, "H-001", 750m, 120m, 30, tartiKontrol),
            ("kuyumcu", "Kuyumcu terazisi sınıf II", "tarti", "il_mudurlugu", 24, "tarih_bazli", "tarti_e", "ii", null, 4, "H-002", 1100m, 180m, 40, tartiKontrol + "\nRüzgârlık ve titreşimsiz tezgâh"),
            ("baskul", "Platform baskül sınıf III (150–600 kg)", "tarti", "il_mudurlugu", 24, "tarih_bazli", "tarti_e", "iii", null, 4, "H-003", 1400m, 220m, 45, tartiKontrol),
            ("kopru", "Köprü kantarı sınıf III (60 t)", "kopru_kantari", "il_mudurlugu", 24, "tarih_bazli", "tarti_e", "iii", null, 8, "H-004", 9500m, 1800m, 240,
                "Platform altı temizliği ve drenaj\nYük hücresi bağlantı kutusu ve kablolar\nRampa ve tampon boşlukları\nGösterge ve yazıcı, araç kantar fişi"),
            ("akaryakit", "Akaryakıt sayacı (tabanca)", "akaryakit_sayaci", "il_mudurlugu", 24, "tarih_bazli", "yuzde", "k05", 0.5m, 4, "H-005", 1250m, 260m, 35,
                "Tabanca ve hortum sızdırmazlığı\nPulser ve elektronik hesaplayıcı mühürleri\nÜrün ve ortam sıcaklığı (fark ≤ 5 °C)\nEtalon kabın düzeç ayarı"),
            ("lpg", "LPG sayacı", "lpg_sayaci", "il_mudurlugu", 24, "tarih_bazli", "yuzde", "k10", 1.0m, 4, "H-006", 1500m, 260m, 40,
                "Basınçlı etalon kap bağlantısı\nGaz ayırıcı ve dönüş hattı\nPulser mühürleri"),
            ("taksimetre", "Taksimetre", "taksimetre", "belediye", 24, "yil_bazli", "yuzde", "k10", 1.0m, 4, "H-007", 900m, 150m, 25,
                "Araç ruhsatı ve plaka\nLastik basıncı (mesafe testi öncesi)\nTarife kodu ve yazıcı\nSoket ve kablo mühürleri"),
        })
        {
            // servis_hizmet_id is resolved through u, so the catalog block must run first. The
            // usage error and mmq multipliers (2) and the repeat count (3) are the same for every
            // type.
            tr[anahtar] = app.Kaydet("alet_turu", new Kayit { ["ad"] = ad, ["kategori"] = kategori, ["muayene_kurumu"] = kurum, ["periyot_ay"] = periyot,
                ["vade_hesap"] = vade, ["hata_yontemi"] = test, ["varsayilan_sinif"] = sinif, ["ilk_muayene_hata_yuzde"] = ilk,
                ["kullanim_hata_carpani"] = 2, ["mmq_carpani"] = 2, ["tasiyici_nokta_sayisi"] = nokta, ["tekrar_sayisi"] = 3,
                ["ortalama_islem_dk"] = sure, ["servis_hizmet_id"] = u[hizmet], ["servis_ucreti"] = ucret, ["muayene_harci"] = harc,
                ["kontrol_listesi"] = kontrol, ["aktif"] = 1 }, null, null, S);
        }
        // Hizmet ve parça kartlarını alet türüne bağla
        foreach (var (kod, hangi) in new[] { ("H-001", "terazi"), ("H-002", "kuyumcu"), ("H-003", "baskul"), ("H-004", "kopru"),
            ("H-005", "akaryakit"), ("H-006", "lpg"), ("H-007", "taksimetre"), ("H-008", "taksimetre"), ("P-001", "terazi"),
            ("P-002", "kopru"), ("P-003", "akaryakit"), ("P-004", "terazi") })
            app.Kaydet("urun_hizmet", new Kayit { ["alet_turu_id"] = tr[hangi] }, u[kod], null, S);

        // Comma-joined keys of Dv.Kategori. It authorises the owner and the technical lead for
        // every category.
        string hepsiK = string.Join(",", Dv.Kategori.Keys);
        // A separate owner personnel row, linked to that user id, is written only when a
        // different, earlier user was found.
        if (sahip != teknikK)
            app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Ahmet Ceylan (firma sahibi)", ["kullanici_id"] = sahip, ["gorev"] = "teknik_sorumlu",
                ["telefon"] = "0532 300 41 27", ["yetkili_kategoriler"] = hepsiK, ["belge_turu"] = "myk",
                ["belge_no"] = "MYK-12UY0083-4-0117", ["belge_bitis"] = Tarih(640), ["aktif"] = 1 }, null, null, S);
        // This row has its own user link and the full category list. Its belge_bitis lies 410 days
        // ahead, while the two technicians get 55 and 300 days.
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Murat Kaya", ["kullanici_id"] = teknikK, ["gorev"] = "teknik_sorumlu",
            ["telefon"] = "0532 418 22 10", ["tckn"] = Tckn(), ["yetkili_kategoriler"] = hepsiK, ["belge_turu"] = "servis_yeterlilik",
            ["belge_no"] = "SY-2023-1184", ["belge_bitis"] = Tarih(410), ["aktif"] = 1 }, null, null, S);
        // This technician's categories leave out taksimetre and the second technician's include
        // it. The taximeter jobs below are assigned only to the second technician.
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Emre Demir", ["kullanici_id"] = tekn1, ["gorev"] = "teknisyen",
            ["telefon"] = "0533 207 41 85", ["tckn"] = Tckn(), ["arac_plaka"] = "16 ADV 417",
            ["yetkili_kategoriler"] = "tarti,kopru_kantari,hayvan_kantari,akaryakit_sayaci,lpg_sayaci", ["belge_turu"] = "myk",
            ["belge_no"] = "MYK-12UY0083-3-2291", ["belge_bitis"] = Tarih(55), ["aktif"] = 1 }, null, null, S);
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Hakan Yıldız", ["kullanici_id"] = tekn2, ["gorev"] = "teknisyen",
            ["telefon"] = "0535 664 09 32", ["tckn"] = Tckn(), ["arac_plaka"] = "16 BHK 208",
            ["yetkili_kategoriler"] = "tarti,taksimetre,akaryakit_sayaci,olcu_kabi", ["belge_turu"] = "myk",
            ["belge_no"] = "MYK-12UY0083-3-2307", ["belge_bitis"] = Tarih(300), ["aktif"] = 1 }, null, null, S);
        // Office staff get an empty category list. This user id is the sender of every reminder,
        // the sorumlu of the tariff application and the collector of two payments.
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Selin Arslan", ["kullanici_id"] = ofis, ["gorev"] = "ofis",
            ["telefon"] = "0224 443 18 28", ["yetkili_kategoriler"] = "", ["aktif"] = 1 }, null, null, S);

        // Customer ids by short key. The instrument, work order, reminder and payment blocks all
        // reach customers through this dictionary.
        var m = new Dictionary<string, long>();
        foreach (var (anahtar, unvan, tur, tacir, ilce, adres, grup, rota, yetkili, onay, ret) in new (string, string, string,
            int, string, string, string, string, string, int, int)[]
        {
            ("kardelen", "Kardelen Market Zinciri A.Ş.", "market", 1, "Osmangazi", "Altıparmak Cad. No: 41", "sozlesmeli", "Merkez hattı", "Serkan Tunç", 1, 0),
            ("ulubatli", "Ulubatlı Kasap — Recep Aydın", "kasap_manav", 1, "Yıldırım", "Ulubatlı Hasan Bulvarı No: 112", "standart", "Doğu hattı", "Recep Aydın", 0, 0),
            ("altin", "Kapalıçarşı Altın Evi Kuyumculuk Ltd. Şti.", "kuyumcu", 1, "Osmangazi", "Kapalıçarşı Kuyumcular Sk. No: 17", "standart", "Merkez hattı", "Levent Şahin", 1, 0),
            ("nilufer", "Nilüfer Petrol Akaryakıt Ltd. Şti.", "akaryakit", 1, "Nilüfer", "İzmir Yolu Cad. No: 238", "bayi", "Batı hattı", "Oğuz Erdem", 1, 0),
            ("gemlik", "Gemlik Körfez Akaryakıt Ticaret A.Ş.", "akaryakit", 1, "Gemlik", "Bursa Yolu Cad. No: 77", "standart", "Kuzey hattı", "Tuncay Bal", 0, 0),
            ("inegol", "İnegöl Mobilya Sanayi A.Ş.", "sanayi", 1, "İnegöl", "Organize Sanayi Bölgesi 3. Cad. No: 9", "standart", "Güneydoğu hattı", "Gökhan Uçar", 0, 0),
            ("gursu", "Gürsu Hafriyat ve Taş Ocağı Ltd. Şti.", "sanayi", 1, "Gürsu", "Kumlukalan Mevkii", "standart", "Doğu hattı", "Halil Kocabaş", 0, 0),
            ("mudanya", "Mudanya Balık Hali Kooperatifi", "kooperatif_hal", 1, "Mudanya", "Liman Cad. Hal Binası", "kamu", "Kuzey hattı", "Nihat Deniz", 1, 0),
            ("eczane", "Hacı Bekir Eczanesi", "eczane", 1, "Osmangazi", "Setbaşı Cad. No: 6", "standart", "Merkez hattı", "Ecz. Zeynep Bekir", 1, 0),
            ("mehmet", "Mehmet Yılmaz (taksi 16 T 4521)", "taksi", 0, "Osmangazi", "Çekirge Mah. Vatan Sk. No: 3", "standart", "Merkez hattı", "Mehmet Yılmaz", 0, 0),
            ("alirza", "Ali Rıza Kurt (taksi 16 T 2207)", "taksi", 1, "Yıldırım", "Mimar Sinan Mah. 42. Sk.", "standart", "Doğu hattı", "Ali Rıza Kurt", 0, 1),
            ("cekirge", "Çekirge Taksi Durağı", "taksi", 1, "Osmangazi", "Çekirge Cad. Durak No: 1", "standart", "Merkez hattı", "İsmail Er (durak başkanı)", 0, 0),
            ("kestel", "Kestel Manav — Fatma Öztürk", "kasap_manav", 1, "Kestel", "Kestel Pazar Yeri No: 24", "standart", "Doğu hattı", "Fatma Öztürk", 0, 0),
            ("lojistik", "Bursa Lojistik Depolama A.Ş.", "lojistik", 1, "Kestel", "Barakfakı Lojistik Merkezi No: 5", "standart", "Doğu hattı", "Burcu Arı", 1, 0),
        })
        {
            // One random number fills both telefon and whatsapp.
            string telefon = Telefon();
            // eposta stays null for non-merchants and for the "kestel" key. Merchants outside
            // taksi and kasap_manav get Vkn(), and everyone else gets Tckn(). Only akaryakit
            // customers get a random licence number. sanayi and lojistik customers get 45-day
            // terms and email reminders, and all others get 30 days and WhatsApp.
            m[anahtar] = app.Kaydet("musteri", new Kayit
            {
                ["unvan"] = unvan, ["musteri_turu"] = tur, ["yetkili_kisi"] = yetkili, ["telefon"] = telefon, ["whatsapp"] = telefon,
                ["eposta"] = tacir != 0 && anahtar != "kestel" ? Eposta(yetkili) : null, ["vkn_tckn"] = tacir != 0 && tur is not ("taksi" or "kasap_manav") ? Vkn() : Tckn(),
                ["vergi_dairesi"] = ilce, ["il"] = "Bursa", ["ilce"] = ilce, ["adres"] = adres, ["rota_bolgesi"] = rota,
                ["epdk_lisans_no"] = tur == "akaryakit" ? "BAY/" + Sayi(100000, 999999) + "-" + Sayi(10, 99) : null,
                ["fiyat_grubu"] = grup, ["vade_gun"] = tur is "sanayi" or "lojistik" ? 45 : 30,
                ["hatirlatma_kanali"] = tur is "sanayi" or "lojistik" ? "eposta" : "whatsapp",
                ["tacir_mi"] = tacir, ["ticari_ileti_onay"] = onay, ["ticari_ileti_ret"] = ret,
                ["aktif"] = 1, ["notlar"] = anahtar == "mehmet" ? "Gerçek kişi: ticari ileti onayı alınmadı, yalnızca fiyatsız vade hatırlatması gönderilir." : null
            }, null, null, S);
        }

        // ---------- Ölçü aletleri ----------
        var a = new Dictionary<string, long>();
        // The last argument is the due-date offset in days from today. Negative values, such as
        // -25 for t6 below, make the instrument overdue. AletEkle back-computes the last
        // inspection from this offset.
        AletEkle("t1", "kardelen", "terazi", Terazi("Altıparmak şubesi — manav reyonu", "Baster", "BS-30 Plus", "BS30-218841", 2019), 20);
        AletEkle("t2", "kardelen", "terazi", Terazi("Altıparmak şubesi — şarküteri", "Baster", "BS-30 Plus", "BS30-218907", 2019), 35);
        AletEkle("t3", "kardelen", "terazi", Terazi("Altıparmak şubesi — kasap reyonu", "Dikomsan", "Uni-5", "DKM 5512-3307", 2020), 38);
        AletEkle("t4", "kardelen", "terazi", Terazi("Çekirge şubesi — manav reyonu", "CAS", "CL5200", "CL52-11873", 2021), 52);
        AletEkle("t5", "kardelen", "terazi", Terazi("Çekirge şubesi — şarküteri", "CAS", "CL5200", "CL52-11902", 2025), 140);
        AletEkle("t6", "kardelen", "terazi", Terazi("Setbaşı şubesi — manav reyonu", "Tunaylar", "TCS-30", "TCS30-77810", 2018), -25);  // vadesi geçmiş
        AletEkle("b1", "kardelen", "baskul", Baskul("Altıparmak şubesi — mal kabul", "Esit", "ESIT-PL-60441", 2017), 70);
        AletEkle("u1", "ulubatli", "terazi", Terazi("Tezgâh", "Baster", "BS-15", "BS15-90112", 2016), 12);
        AletEkle("u2", "ulubatli", "terazi", Terazi("Arka tezgâh", "Dikomsan", "Uni-5", "DKM 5512-4410", 2022), 200);
        // Both jeweller scales are 45 days overdue. Both go into the inspection application of
        // step 4, where k1 is rejected.
        AletEkle("k1", "altin", "kuyumcu", Kuyumcu("Vitrin tezgâhı", "B917482031"), -45);
        AletEkle("k2", "altin", "kuyumcu", Kuyumcu("Atölye", "B917482110"), -45);
        // Nilüfer Petrol: pompa (üst alet) + 4 tabanca + 2 LPG tabancası
        PompaEkle("np1", "nilufer", "GLB-2018-44817", "Gilbarco");
        // Pumps must be saved before their nozzles, because Tabanca reads the pump id from a.
        // Serial numbers add the nozzle number to a base, so nozzle 1 gets SK7-448171.
        foreach (var (tabanca, urun) in new[] { (1, "benzin"), (2, "motorin"), (3, "motorin"), (4, "benzin") })
            AletEkle($"n{tabanca}", "nilufer", "akaryakit", Tabanca("np1", tabanca, urun, "SK7-" + (448170 + tabanca)), 15);
        PompaEkle("np2", "nilufer", "PTC-2019-1206", "Petrotec");
        // LPG nozzles 5 and 6 hang on the second pump. They pass tur lpg so that Tabanca picks the
        // LPG capacity, flow and class values.
        foreach (var no in new[] { 5, 6 })
            AletEkle($"n{no}", "nilufer", "lpg", Tabanca("np2", no, "lpg", "EUL-" + (120600 + no), "lpg"), 60);
        // Gemlik Körfez: Tokheim pompa + 4 tabanca
        PompaEkle("gp1", "gemlik", "TKH-2017-90331", "Tokheim");
        // The brand and model record comes before the Tabanca fields, so Birles keeps it over
        // Tabanca's defaults. These four nozzles are 10 days overdue and form the bulk offer of
        // step 6b.
        foreach (var (tabanca, urun) in new[] { (1, "benzin"), (2, "motorin"), (3, "motorin"), (4, "benzin") })
            AletEkle($"g{tabanca}", "gemlik", "akaryakit", Birles(new Kayit { ["marka"] = "Tokheim", ["model"] = "Quantium 510" },
                Tabanca("gp1", tabanca, urun, "QTX-" + (903310 + tabanca))), -10);
        // İnegöl: köprü kantarı + baskül (sevkiyat biriminde)
        AletEkle("kk1", "inegol", "kopru", Kopru("ESK-60-20871", 2015), -40);
        // Both instruments of this customer are 40 days overdue. They are serviced and sent to
        // inspection in steps 2 and 4.
        AletEkle("b2", "inegol", "baskul", Baskul("Sevkiyat", "Esit", "ESIT-PL-61002", 2018), -40);
        // The site override comes before the Kopru template, so its sube_adi replaces the fixed
        // default.
        AletEkle("kk2", "gursu", "kopru", Birles(new Kayit { ["sube_adi"] = "Ocak çıkışı" }, Kopru("ESK-60-19044", 2012)), 85);
        // Two matching hall scales due in 28 days. h1 becomes the warranty repair in step 8, and
        // h2 gets its own offer in step 7.
        AletEkle("h1", "mudanya", "baskul", Baskul("Hal salonu — 1. tezgâh", "Tunaylar", "TPS-600-3101", 2019), 28);
        AletEkle("h2", "mudanya", "baskul", Baskul("Hal salonu — 2. tezgâh", "Tunaylar", "TPS-600-3102", 2019), 28);
        AletEkle("h3", "mudanya", "terazi", Terazi("Perakende satış", "Baster", "BS-30 Plus", "BS30-301144", 2023), 300);
        // The lower capacity and e values come first in Birles, so they replace the template's 30
        // kg values for this scale.
        AletEkle("e1", "eczane", "terazi", Birles(new Kayit { ["max_kapasite"] = 15, ["min_kapasite"] = 0.1m, ["e_degeri"] = 0.005m },
            Terazi("Majistral hazırlama", "CAS", "SW-1", "SW1-55210", 2020)), 18);
        // Taksimetreler
        AletEkle("tx1", "mehmet", "taksimetre", Taksi("16 T 4521", "TTX-204411", "Taksitronik"), 60);
        AletEkle("tx2", "alirza", "taksimetre", Taksi("16 T 2207", "DGX-77120", "Digitax"), 60);
        AletEkle("tx3", "cekirge", "taksimetre", Taksi("16 T 1101", "TTX-204590", "Taksitronik"), 60);
        AletEkle("tx4", "cekirge", "taksimetre", Taksi("16 T 1102", "TTX-204593", "Taksitronik"), 60);
        AletEkle("tx5", "cekirge", "taksimetre", Taksi("16 T 1103", "DGX-77344", "Digitax"), 60);
        // 70 days overdue; the fault work order of step 9 targets this scale.
        AletEkle("ks1", "kestel", "terazi", Terazi("Pazar tezgâhı", "Baster", "BS-15", "BS15-41077", 2015), -70);
        AletEkle("kk3", "lojistik", "kopru", Birles(new Kayit { ["sube_adi"] = "Ana giriş" }, Kopru("ESK-60-22410", 2019)), 45);
        // kk3 and this scale make up the accepted offer of step 6c.
        AletEkle("b3", "lojistik", "baskul", Baskul("Depo 1", "Esit", "ESIT-PL-62290", 2020), 45);
        AletEkle("b4", "lojistik", "baskul", Baskul("Depo 2", "Esit", "ESIT-PL-62291", 2020), 250);

        // ---------- Referans ekipman (etalonlar) ----------
        var i = new Dictionary<string, long>();
        // Each reference set stores its calibration date and validity end relative to today.
        // set10t's validity ended 12 days ago, which matches the note on the unassigned
        // bridge-scale order. The certificate number uses the first four characters of kalTarih.
        // Only the taximeter tester is stored as non-accredited, with a different lab text.
        foreach (var (anahtar, ad, tur, sinif, nominal, birim, mpe, (mpeBirim, kalTarih, gecerTarih, zimmet, plaka)) in new (string,
            string, string, string, decimal, string, decimal, (string, string, string, long, string))[]
        {
            ("set30", "M1 test ağırlıkları 2 × 10 kg + 5 kg + 2 × 2 kg + 1 kg (30 kg)", "tekil_agirlik", "m1", 30m, "kg", 1.6m, ("g", Tarih(-160), Tarih(205), tekn1, "16 ADV 417")),
            ("f1", "F1 kütle seti 1 mg – 500 g", "kutle_seti", "f1", 1.111m, "kg", 8m, ("mg", Tarih(-220), Tarih(145), tekn2, "16 BHK 208")),
            ("set500", "M1 test ağırlıkları 25 × 20 kg (500 kg)", "tekil_agirlik", "m1", 500m, "kg", 25m, ("g", Tarih(-140), Tarih(225), tekn1, "16 ADV 417")),
            ("set10t", "M1 köprü kantarı test ağırlıkları 10 × 1000 kg (10 t)", "tekil_agirlik", "m1", 10000m, "kg", 500m, ("g", Tarih(-377), Tarih(-12), teknikK, "16 KAN 060")),
            ("kap20", "20 L etalon ölçü kabı (akaryakıt)", "olcu_kabi", "diger", 20m, "l", 4m, ("ml", Tarih(-330), Tarih(35), tekn1, "16 ADV 417")),
            ("kaplpg", "20 L basınçlı LPG etalon kabı", "olcu_kabi", "diger", 20m, "l", 10m, ("ml", Tarih(-120), Tarih(245), tekn1, "16 ADV 417")),
            ("taksi", "Taksimetre test cihazı ve makaralı mesafe ölçer", "taksimetre_test", "diger", 1m, "m", 0m, ("g", Tarih(-100), Tarih(265), tekn2, "16 BHK 208")),
        })
            i[anahtar] = app.Kaydet("referans_ekipman", new Kayit { ["ad"] = ad, ["tur"] = tur, ["sinif"] = sinif,
                ["nominal_deger"] = nominal, ["birim"] = birim, ["seri_no"] = "ET-" + Sayi(10000, 99999), ["mpe_degeri"] = mpe,
                ["mpe_birim"] = mpeBirim, ["kalibrasyon_kurulusu"] = anahtar == "taksi" ? "Üretici kalibrasyon laboratuvarı" : "Uludağ Kalibrasyon Laboratuvarı (AB-0412-K)",
                ["akredite_mi"] = anahtar == "taksi" ? 0 : 1, ["sertifika_no"] = "KAL-" + kalTarih[..4] + "-" + Sayi(1000, 9999),
                ["kalibrasyon_tarihi"] = kalTarih, ["gecerlilik_bitis"] = gecerTarih, ["zimmetli"] = zimmet, ["arac_plaka"] = plaka,
                ["durum"] = "kullanimda" }, null, null, S);

        // ---------- Mühürler: toplu giriş + zimmetleme ----------
        Dv.MuhurTopluGiris(app, "NS", "000001", "000010", "plastik_muhur", "P-2026-01", Tarih(-210));
        // The whole first NS range (000001–000010) goes to the owner id resolved above.
        Dv.MuhurZimmet(app, "zimmet", "NS", "000001", "000010", sahip, Tarih(-200));
        Dv.MuhurTopluGiris(app, "NS", "001001", "001060", "plastik_muhur", "P-2026-02", Tarih(-95));
        // The second NS range is split between the technicians: 001001–001025 go to the first and
        // 001026–001050 to the second. Every seal number used in the service records below comes
        // from these two sub-ranges. NS001024 is later marked fire.
        Dv.MuhurZimmet(app, "zimmet", "NS", "001001", "001025", tekn1, Tarih(-90));
        Dv.MuhurZimmet(app, "zimmet", "NS", "001026", "001050", tekn2, Tarih(-90));
        Dv.MuhurTopluGiris(app, "KP", "5001", "5030", "kursun_plomba", "KP-2025-11", Tarih(-300));
        // Only lead seals 5001–5010 are assigned here, to the technical lead; 5011–5030 get no
        // MuhurZimmet call.
        Dv.MuhurZimmet(app, "zimmet", "KP", "5001", "5010", teknikK, Tarih(-280));
        // Mühürlerden biri fire görünsün
        app.Kaydet("muhur", new Kayit { ["durum"] = "fire", ["aciklama"] = "Takılırken kilit dili koptu; parçalar tutanakla teknik sorumluya teslim edildi." }, MuhurId("NS001024"), null, S);

        // Kategoriye göre mühür konumu
        var konum = new Dictionary<string, string>
        {
            ["tarti"] = "Gösterge arkası ayar anahtarı", ["kopru_kantari"] = "Yük hücresi bağlantı kutusu",
            ["akaryakit_sayaci"] = "Pulser kapağı", ["lpg_sayaci"] = "Pulser kapağı", ["taksimetre"] = "Arka bağlantı soketi"
        };

        #region İş emirleri, servis kayıtları, başvurular ve teklifler

        // 1) Tamamlandı — Kardelen (periyodik; sözleşmeli fiyat)
        long isK = app.Kaydet("is_emri", new Kayit
        {
            ["musteri_id"] = m["kardelen"], ["tur"] = "periyodik_hazirlik", ["talep_tarihi"] = Zaman(-16, "10:00"),
            ["planlanan_tarih"] = Tarih(-10), ["planlanan_saat"] = "09:00", ["atanan"] = tekn1, ["durum"] = "planlandi",
            ["notlar"] = "Altıparmak şubesi şarküteri ve kasap reyonu terazileri."
        }, null, [Kalem("H-001", "t2", 1, 600), Kalem("H-001", "t3", 1, 600), Kalem("Y-001", null, 1, 500)], S);
        // The work order is created as planlandi first. Its service records then point back to it
        // through is_emri_id. Only after that is it saved again as tamamlandi. This record passes
        // once as true and uses seal NS001001.
        ServisKaydi("t2", tekn1, Zaman(-10, "09:40"), "kontrol,ayar", "NS001001", new Kayit { ["is_emri_id"] = isK, ["ariza_tanimi"] = "Doğrusallıkta Max yükte +2e sapma bulundu.", ["yapilan_islem"] = "Kalibrasyon menüsünden ayar yapıldı, mühür yenilendi." }, 0.6m, null, true);
        ServisKaydi("t3", tekn1, Zaman(-10, "10:25"), "kontrol,ayar", "NS001002", new Kayit { ["is_emri_id"] = isK, ["ariza_tanimi"] = "Sıfır kayması.", ["yapilan_islem"] = "Sıfır ve açıklık ayarı yapıldı." }, 0.6m);
        // Uses the same id as isK, so the status change applies to the existing work order
        // together with the start and end times.
        app.Kaydet("is_emri", new Kayit { ["durum"] = "tamamlandi", ["baslama_zamani"] = Zaman(-10, "09:15"), ["bitis_zamani"] = Zaman(-10, "11:05"), ["imzalayan_ad"] = "Serkan Tunç" }, isK, null, S);

        // 2) Tamamlandı + kapandı — İnegöl (köprü kantarı + baskül)
        long isI = app.Kaydet("is_emri", new Kayit { ["musteri_id"] = m["inegol"], ["tur"] = "periyodik_hazirlik", ["talep_tarihi"] = Zaman(-60, "10:00"),
            ["planlanan_tarih"] = Tarih(-52), ["atanan"] = tekn1, ["durum"] = "planlandi" },
            null, [Kalem("H-004", "kk1"), Kalem("H-003", "b2"), Kalem("Y-001", null, 2, null, "Yol ücreti (İnegöl, gidiş-dönüş)")], S);
        // The etalons given in ek come first in Birles, so they replace the EtalonOner suggestion
        // for this record.
        ServisKaydi("kk1", tekn1, Zaman(-52, "10:00"), "kontrol,ayar", "NS001003", new Kayit { ["is_emri_id"] = isI, ["etalon1_id"] = i["set10t"], ["etalon2_id"] = i["set500"], ["yapilan_islem"] = "Köşe (eksantrik) ayarı ve açıklık ayarı yapıldı." }, 0.5m, null, true);
        ServisKaydi("b2", tekn1, Zaman(-52, "14:30"), "kontrol,ayar", "NS001004", new Kayit { ["is_emri_id"] = isI, ["etalon1_id"] = i["set500"] }, 0.6m);
        app.Kaydet("is_emri", new Kayit { ["durum"] = "tamamlandi", ["baslama_zamani"] = Zaman(-52, "09:30"), ["bitis_zamani"] = Zaman(-52, "16:10") }, isI, null, S);
        // Closing adds invoice fields. The invoice number gets a random three-digit suffix, and
        // ettn is the Md5 hex of a fixed short string.
        app.Kaydet("is_emri", new Kayit { ["durum"] = "kapandi", ["fatura_durumu"] = "kesildi", ["fatura_no"] = "NOE2026000000" + Sayi(100, 999), ["fatura_tarihi"] = Tarih(-50), ["ettn"] = Md5("ieB") }, isI, null, S);

        // 3) Tamamlandı + kapandı — altın
        long isA = app.Kaydet("is_emri", new Kayit { ["musteri_id"] = m["altin"], ["tur"] = "periyodik_hazirlik", ["talep_tarihi"] = Zaman(-58, "10:00"),
            ["planlanan_tarih"] = Tarih(-52), ["atanan"] = tekn2, ["durum"] = "planlandi" }, null, [Kalem("H-002", "k1"), Kalem("H-002", "k2")], S);
        // The second technician's records take seals from the 001026 range assigned to them.
        ServisKaydi("k1", tekn2, Zaman(-52, "11:00"), "kontrol,ayar", "NS001026", new Kayit { ["is_emri_id"] = isA, ["etalon1_id"] = i["f1"], ["ariza_tanimi"] = "Rüzgârlık çatlak, ayar kayması." }, 0.6m);
        ServisKaydi("k2", tekn2, Zaman(-52, "11:45"), "kontrol,ayar", "NS001027", new Kayit { ["is_emri_id"] = isA, ["etalon1_id"] = i["f1"] }, 0.6m);
        app.Kaydet("is_emri", new Kayit { ["durum"] = "tamamlandi", ["baslama_zamani"] = Zaman(-52, "10:40"), ["bitis_zamani"] = Zaman(-52, "12:30") }, isA, null, S);
        app.Kaydet("is_emri", new Kayit { ["durum"] = "kapandi", ["fatura_durumu"] = "kesildi", ["fatura_no"] = "NOE2026000000" + Sayi(100, 999), ["fatura_tarihi"] = Tarih(-51), ["ettn"] = Md5("ieC") }, isA, null, S);

        // 4) Muayene başvuruları: İnegöl (uygun) ve kuyumcu terazileri (biri ret)
        long inegolBasvurusu = Basvuru(new Kayit { ["muayene_kurumu"] = "il_mudurlugu", ["kurum_adi"] = "Bursa Sanayi ve Teknoloji İl Müdürlüğü", ["il"] = "Bursa", ["ilce"] = "İnegöl",
            ["basvuru_turu"] = "tamir_sonrasi", ["muayene_yeri"] = "yerinde", ["basvuru_tarihi"] = Tarih(-48), ["randevu_tarihi"] = Tarih(-40), ["durum"] = "randevu_verildi",
            ["evrak_no"] = "E-" + Sayi(1000000, 9999999), ["dekont_no"] = "DKT-" + Sayi(100000, 999999), ["sorumlu"] = teknikK }, ["kk1", "b2"], "tamir_sonrasi");
        // An empty result map makes every item uygun, so both instruments get a stamp year and a
        // stamp number for that date.
        Sonuclandir(inegolBasvurusu, new Dictionary<long, (string, string)>(), Tarih(-40));
        long kuyumcuBasvurusu = Basvuru(new Kayit { ["muayene_kurumu"] = "il_mudurlugu", ["kurum_adi"] = "Bursa Sanayi ve Teknoloji İl Müdürlüğü", ["il"] = "Bursa", ["ilce"] = "Osmangazi",
            ["basvuru_turu"] = "tamir_sonrasi", ["muayene_yeri"] = "kurumda", ["basvuru_tarihi"] = Tarih(-47), ["randevu_tarihi"] = Tarih(-41), ["durum"] = "randevu_verildi",
            ["dekont_no"] = "DKT-" + Sayi(100000, 999999), ["sorumlu"] = teknikK }, ["k1", "k2"], "tamir_sonrasi");
        // Only k1 is mapped to ret, with a reason; k2 falls back to uygun.
        Sonuclandir(kuyumcuBasvurusu, new Dictionary<long, (string, string)> { [a["k1"]] = ("ret", "Eksantrik testte 2. köşe izin verilen hatayı aştı; yük hücresi değişimi gerekli.") }, Tarih(-41));
        // Reads the work order id stored on the rejected item of this application. The follow-up
        // below runs only when that id is non-zero.
        long retIs = app.Db.DegerTam("SELECT `ret_is_emri_id` FROM `basvuru_kalem` WHERE `muayene_basvuru_id` = ? AND `sonuc` = ?", kuyumcuBasvurusu, "ret");
        // The update passes new status fields together with replacement items. P-001 is priced at
        // 2800 with its own description. H-010 is set to a quantity of 1.5, and its price falls
        // back to the catalog's 1200.
        if (retIs != 0)
            // Reddedilen terazi için yük hücresi değişimi planla
            app.Kaydet("is_emri", new Kayit { ["durum"] = "planlandi", ["planlanan_tarih"] = Tarih(2), ["planlanan_saat"] = "14:00", ["atanan"] = tekn2 }, retIs,
                [Kalem("P-001", "k1", 1, 2800, "Yük hücresi değişimi (kuyumcu terazisi)"), Kalem("H-010", "k1", 1.5m)], S);

        // 5) Taksimetre tarife + mühürleme — Çekirge durağı
        long isC = app.Kaydet("is_emri", new Kayit { ["musteri_id"] = m["cekirge"], ["tur"] = "tarife_degisikligi", ["talep_tarihi"] = Zaman(-8, "10:00"),
            ["planlanan_tarih"] = Tarih(-5), ["atanan"] = tekn2, ["durum"] = "planlandi", ["notlar"] = "UKOME 2026/14 sayılı tarife kararı: BUR-2026/2." },
            null, [Kalem("H-008", "tx3"), Kalem("H-008", "tx4"), Kalem("H-008", "tx5")], S);
        // Each taximeter gets its own seal and a time picked by key (10:00, 10:30, 11:05). The old
        // and new tariff codes travel in ek.
        foreach (var (aletA, muhurNo) in new[] { ("tx3", "NS001028"), ("tx4", "NS001029"), ("tx5", "NS001030") })
            ServisKaydi(aletA, tekn2, Zaman(-5, aletA == "tx3" ? "10:00" : (aletA == "tx4" ? "10:30" : "11:05")), "kontrol,tarife_programlama", muhurNo, new Kayit { ["is_emri_id"] = isC, ["eski_tarife"] = "BUR-2025/1", ["yeni_tarife"] = "BUR-2026/2" }, 0.6m);
        app.Kaydet("is_emri", new Kayit { ["durum"] = "tamamlandi", ["baslama_zamani"] = Zaman(-5, "09:45"), ["bitis_zamani"] = Zaman(-5, "11:40"), ["imzalayan_ad"] = "İsmail Er" }, isC, null, S);
        // The returned id is not kept, so this tariff application stays in hazirlaniyor.
        Basvuru(new Kayit { ["muayene_kurumu"] = "belediye", ["kurum_adi"] = "Bursa Osmangazi Belediyesi Ölçü Ayar Memurluğu", ["il"] = "Bursa", ["ilce"] = "Osmangazi",
            ["basvuru_turu"] = "tarife", ["muayene_yeri"] = "kurumda", ["basvuru_tarihi"] = bugun, ["durum"] = "hazirlaniyor", ["sorumlu"] = ofis }, ["tx3", "tx4", "tx5"], "tarife");

        // 6) İl müdürlüğü randevusu — karma başvuru (teraziler)
        Basvuru(new Kayit { ["muayene_kurumu"] = "il_mudurlugu", ["kurum_adi"] = "Bursa Sanayi ve Teknoloji İl Müdürlüğü", ["il"] = "Bursa", ["ilce"] = "Osmangazi",
            ["basvuru_turu"] = "karma", ["muayene_yeri"] = "yerinde", ["basvuru_tarihi"] = Tarih(-3), ["randevu_tarihi"] = Tarih(3), ["durum"] = "randevu_verildi",
            ["evrak_no"] = "E-" + Sayi(1000000, 9999999), ["dekont_no"] = "DKT-" + Sayi(100000, 999999), ["sorumlu"] = teknikK }, ["t2", "t3", "e1"], "tamir_sonrasi");
        // 6b) Vadesi geçmiş tabancalara toplu muayene hazırlık teklifi
        var st1 = Dv.TopluTeklif(app, Aletler(["g1", "g2", "g3", "g4"]), "vade_radari", Tarih(-30)).Teklifler[0];
        // The offer moves to gonderildi and then to kabul through two separate saves.
        app.Kaydet("teklif", new Kayit { ["durum"] = "gonderildi", ["gonderim_kanali"] = "whatsapp", ["gonderim_zamani"] = Zaman(-29, "10:00") }, st1, null, S);
        app.Kaydet("teklif", new Kayit { ["durum"] = "kabul" }, st1, null, S);
        // The work order id is read back from the offer row after acceptance. That order is then
        // planned for a date 20 days ago and assigned to the first technician.
        long is1 = app.Db.DegerTam("SELECT `is_emri_id` FROM `teklif` WHERE `id` = ?", st1);
        app.Kaydet("is_emri", new Kayit { ["durum"] = "planlandi", ["planlanan_tarih"] = Tarih(-20), ["atanan"] = tekn1 }, is1, null, S);
        // Akaryakıt muayene hazırlığı — mühür yenileme + hazırlanmış tabanca kayıtları
        ServisKaydi("g1", tekn1, Zaman(-20, "09:30"), "kontrol,muhur_yenileme", "NS001005", new Kayit { ["is_emri_id"] = is1, ["eski_muhur_durumu"] = "kirildi", ["ariza_tanimi"] = "Pulser kapağı mührü kırık bulundu; müşteri tutanağı alındı.", ["urun_sicakligi"] = 19.0m }, 0.6m);
        // g1 got a new seal and a broken old-seal state. g2 to g4 get no new seal but are flagged
        // muayeneye_hazir, which is the flag Basvuru looks for.
        ServisKaydi("g2", tekn1, Zaman(-20, "10:10"), "kontrol", null, new Kayit { ["is_emri_id"] = is1, ["eski_muhur_no"] = "ES48120", ["muayeneye_hazir"] = 1, ["urun_sicakligi"] = 19.5m }, 0.6m);
        ServisKaydi("g3", tekn1, Zaman(-20, "10:45"), "kontrol", null, new Kayit { ["is_emri_id"] = is1, ["muayeneye_hazir"] = 1, ["urun_sicakligi"] = 19.5m }, 0.6m);
        ServisKaydi("g4", tekn1, Zaman(-20, "11:20"), "kontrol", null, new Kayit { ["is_emri_id"] = is1, ["muayeneye_hazir"] = 1, ["urun_sicakligi"] = 20.0m }, 0.6m);
        app.Kaydet("is_emri", new Kayit { ["durum"] = "tamamlandi", ["baslama_zamani"] = Zaman(-20, "09:10"), ["bitis_zamani"] = Zaman(-20, "12:00"), ["imzalayan_ad"] = "Tuncay Bal" }, is1, null, S);

        // 6c) Lojistik köprü kantarı ve baskül — teklif kabul edildi
        var st2 = Dv.TopluTeklif(app, Aletler(["kk3", "b3"]), "vade_radari", Tarih(-25)).Teklifler[0];
        app.Kaydet("teklif", new Kayit { ["durum"] = "gonderildi", ["gonderim_kanali"] = "eposta", ["gonderim_zamani"] = Zaman(-24, "10:00") }, st2, null, S);
        app.Kaydet("teklif", new Kayit { ["durum"] = "kabul" }, st2, null, S);
        long is2 = app.Db.DegerTam("SELECT `is_emri_id` FROM `teklif` WHERE `id` = ?", st2);
        // Same offer flow as 6b, but the resulting order is planned five days ahead.
        app.Kaydet("is_emri", new Kayit { ["durum"] = "planlandi", ["planlanan_tarih"] = Tarih(5), ["planlanan_saat"] = "08:30", ["atanan"] = tekn1 }, is2, null, S);

        // 7) Kardelen — teklif gönderildi, yanıt bekleniyor
        var st3 = Dv.TopluTeklif(app, Aletler(["t1", "t4", "b1"]), "vade_radari", Tarih(-6)).Teklifler[0];
        app.Kaydet("teklif", new Kayit { ["durum"] = "gonderildi", ["gonderim_kanali"] = "whatsapp", ["gonderim_zamani"] = Zaman(-6, "15:20") }, st3, null, S);
        // These two offers are created and then left untouched, while the offer above stops at
        // gonderildi.
        Dv.TopluTeklif(app, Aletler(["h2"]), "vade_radari", Tarih(-3));
        Dv.TopluTeklif(app, Aletler(["u1"]), "vade_radari", Tarih(-2));

        // Taksi — teklif reddedildi
        long td = app.Kaydet("teklif", new Kayit { ["musteri_id"] = m["alirza"], ["tarih"] = Tarih(-40), ["kaynak"] = "vade_radari", ["durum"] = "gonderildi", ["gonderim_kanali"] = "elden" },
            null, [Kalem("H-007", "tx2"), Kalem("HR-001", null, 1, 150, "Muayene harcı (müşteri adına yatırılır) — Taksimetre")], S);
        // Rejection is a second save on the same offer with a reason code.
        app.Kaydet("teklif", new Kayit { ["durum"] = "red", ["red_nedeni"] = "baska_servis", ["notlar"] = "Durak anlaşmalı başka servisle çalışacağını bildirdi." }, td, null, S);

        // 8) Bugün — sahada: Nilüfer akaryakıt iş emri; Mudanya arıza (garanti)
        long isN = app.Kaydet("is_emri", new Kayit { ["musteri_id"] = m["nilufer"], ["tur"] = "periyodik_hazirlik", ["talep_tarihi"] = Zaman(-4, "10:00"),
            ["planlanan_tarih"] = bugun, ["planlanan_saat"] = "09:00", ["atanan"] = tekn1, ["durum"] = "sahada", ["baslama_zamani"] = Zaman(0, "09:05"),
            ["notlar"] = "Ada 1 dört tabanca periyodik muayene hazırlığı; Ada 2 LPG kontrolü." },
            null, [Kalem("H-005", "n1", 1, 1100), Kalem("H-005", "n2", 1, 1100), Kalem("H-005", "n3", 1, 1100), Kalem("H-005", "n4", 1, 1100)], S);
        // Only the first of the four nozzles has a record so far. No oran is passed, so the
        // default 0.6 applies, and no seal is set.
        ServisKaydi("n1", tekn1, Zaman(0, "09:20"), "kontrol", null, new Kayit { ["is_emri_id"] = isN, ["muayeneye_hazir"] = 1, ["urun_sicakligi"] = 18.5m, ["ortam_sicakligi"] = 16.0m });
        // The warranty items are priced 0 explicitly. Kalem looks up the catalog price only when
        // fiyat is null, so the zero stays instead of becoming 1200 and 2800.
        long isM = app.Kaydet("is_emri", new Kayit { ["musteri_id"] = m["mudanya"], ["tur"] = "ariza_tamir", ["oncelik"] = "acil", ["talep_tarihi"] = Zaman(-12, "10:00"),
            ["planlanan_tarih"] = bugun, ["planlanan_saat"] = "13:30", ["atanan"] = tekn1, ["servis_yeri"] = "yerinde", ["garanti_kapsami"] = 1,
            ["teslim_alma_tarihi"] = Tarih(-12), ["durum"] = "sahada", ["notlar"] = "Hal salonu 1. tezgâh baskülü Max yükte fazla gösteriyor (garanti kapsamında)." },
            null, [Kalem("H-010", "h1", 2, 0, "Arıza tespit ve tamir işçiliği (garanti kapsamında)"), Kalem("P-001", "h1", 1, 0, "Yük hücresi değişimi (garanti)")], S);
        // bozuk 6 goes to Dv.OlcumDoldur and once true goes to Dv.TestNoktalari for this faulty
        // scale.
        ServisKaydi("h1", tekn1, Zaman(0, "13:50"), "kontrol", null, new Kayit { ["is_emri_id"] = isM, ["ariza_tanimi"] = "Max yükte izin verilen hatanın üzerinde sapma; 3 numaralı yük hücresi arızalı.",
            ["notlar"] = "Parça değişimi sonrası yeniden ölçülecek." }, 0.6m, 6, true);

        // 9) Kestel terazi arızası — planlandı (vadesi de geçmiş)
        app.Kaydet("is_emri", new Kayit { ["musteri_id"] = m["kestel"], ["tur"] = "ariza_tamir", ["talep_tarihi"] = Zaman(-1, "10:00"), ["planlanan_tarih"] = Tarih(1),
            ["atanan"] = tekn2, ["durum"] = "planlandi", ["notlar"] = "Terazi açılışta hata veriyor. Muayene vadesi de geçmiş: muayene hazırlığı teklif edilecek." },
            null, [Kalem("H-010", "ks1")], S);

        // Gürsu köprü kantarı — henüz atanmamış iş emri
        app.Kaydet("is_emri", new Kayit { ["musteri_id"] = m["gursu"], ["tur"] = "periyodik_hazirlik", ["talep_tarihi"] = Zaman(-2, "10:00"),
            ["atanan"] = null, ["durum"] = "acik", ["notlar"] = "Köprü kantarı vadesi yaklaşıyor; 10 t test ağırlıklarının kalibrasyonu yenilenince planlanacak." },
            null, [Kalem("H-004", "kk2")], S);

        #endregion

        #region Hatırlatmalar ve tahsilatlar

        // ---------- Hatırlatma geçmişi ----------
        foreach (var (mus, gun, tur, nitelik, kanal, sonuc, takipGun) in new (string, int, string, string, string, string, int?)[]
        {
            ("kestel", -150, "vade_30", "bilgilendirme", "telefon", "ulasilamadi", null),
            ("gemlik", -45, "vade_30", "bilgilendirme", "whatsapp", "olumlu", null),
            ("gemlik", -30, "teklif_takip", "ticari", "whatsapp", "randevu_verdi", null),
            ("inegol", -70, "vade_60", "bilgilendirme", "eposta", "olumlu", null),
            ("altin", -66, "vade_60", "bilgilendirme", "whatsapp", "randevu_verdi", null),
            ("kardelen", -28, "vade_60", "bilgilendirme", "whatsapp", "olumlu", null),
            ("kardelen", -6, "teklif_takip", "ticari", "whatsapp", "dusunuyor", 1),
            ("lojistik", -27, "vade_60", "bilgilendirme", "eposta", "olumlu", null),
            ("ulubatli", -9, "vade_30", "bilgilendirme", "whatsapp", "dusunuyor", 2),
            ("mehmet", -14, "vade_90", "bilgilendirme", "whatsapp", "gonderildi", 5),
            ("alirza", -42, "vade_90", "bilgilendirme", "telefon", "baska_servis", null),
            ("eczane", -20, "vade_30", "bilgilendirme", "telefon", "randevu_verdi", null),
            ("mudanya", -15, "vade_30", "bilgilendirme", "whatsapp", "olumlu", null),
            ("cekirge", -10, "diger", "bilgilendirme", "yuz_yuze", "randevu_verdi", null),
            ("nilufer", -11, "vade_30", "bilgilendirme", "whatsapp", "randevu_verdi", null),
            ("inegol", -38, "muayene_sonucu", "bilgilendirme", "eposta", "gonderildi", null),
        })
        {
            // Each reminder reads the customer record and its instruments with kayit_tipi alet.
            // This leaves the pump rows out of both the instrument list and the message.
            var musteri = app.Bul("musteri", m[mus]);
            var aletler = app.Listele("olcu_aleti", new Kosul { ["musteri_id"] = m[mus], ["kayit_tipi"] = "alet" });
            // Random send time. Both parts are formatted with two digits, so 9 and 5 become 09:05.
            long hsaat = Sayi(9, 17), hdk = Sayi(0, 59);
            // takip_tarihi is set only when a follow-up offset is given, and the alet_no values
            // are joined and passed to Tr.Kisalt with 990. WhatsApp information rows get their
            // text from Dv.WaMesaj and ticari rows get a fixed text. Any other combination stores
            // null.
            app.Kaydet("hatirlatma", new Kayit
            {
                ["musteri_id"] = m[mus], ["gonderim_zamani"] = Zaman(gun, hsaat.ToString("00", Inv) + ":" + hdk.ToString("00", Inv)),
                ["tur"] = tur, ["ileti_niteligi"] = nitelik, ["kanal"] = kanal, ["sonuc"] = sonuc, ["takip_tarihi"] = takipGun is null ? null : Tarih(takipGun.Value),
                ["aletler"] = Tr.Kisalt(string.Join(", ", aletler.Select(x => x.Metin("alet_no"))), 990), ["gonderen"] = ofis,
                ["mesaj_metni"] = nitelik == "bilgilendirme" && kanal == "whatsapp"
                    ? Dv.WaMesaj(app, musteri, aletler)
                    : nitelik == "ticari" ? "Periyodik muayene hazırlık teklifimiz iletildi; onayınızla randevu planlayalım." : null
            }, null, null, S);
        }

        // ---------- Tahsilatlar ----------
        foreach (var (mus, isEmri, gun, tutar, odeme, tahsilEden) in new (string, long, int, decimal?, string, long)[]
        {
            ("inegol", isI, -46, null, "havale_eft", tekn1),
            ("altin", isA, -50, null, "kredi_karti", tekn2),
            ("kardelen", isK, -4, 1000m, "havale_eft", ofis),       // kısmi ödeme
            ("cekirge", isC, -5, 1200m, "nakit", tekn2),
            ("gemlik", is1, -12, 4000m, "havale_eft", ofis),
            ("gemlik", is1, -2, 2000m, "cek", ofis),
        })
        {
            // The order's genel_toplam is read for every row, but it is used only when tutar is
            // null. For example, the two rows for is1 record 4000 and 2000 against the same order
            // as partial payments. Only the cek row gets a due date, 40 days ahead.
            decimal bedel = app.Db.DegerOndalik("SELECT `genel_toplam` FROM `is_emri` WHERE `id` = ?", isEmri);
            app.Kaydet("tahsilat", new Kayit { ["musteri_id"] = m[mus], ["is_emri_id"] = isEmri, ["tarih"] = Tarih(gun), ["tutar"] = tutar ?? bedel,
                ["odeme_turu"] = odeme, ["vade_tarihi"] = odeme == "cek" ? Tarih(40) : null, ["tahsil_eden"] = tahsilEden, ["aciklama"] = tutar is null ? "İş emri bedeli" : "Kısmi ödeme" }, null, null, S);
        }

        #endregion

        // ---------- Yardımcılar ----------
        string Tarih(int gunSayisi) => Tr.TarihEkle(bugun, gunSayisi);
        // Tarih and Zaman both offset bugun through Tr.TarihEkle. Zaman also appends the time with
        // seconds, so Zaman(-10, "09:40") yields that date followed by 09:40:00.
        string Zaman(int gunSayisi, string saat = "10:00") => Tr.TarihEkle(bugun, gunSayisi) + " " + saat + ":00";

        // Saves one instrument and stores its id under anahtar in a. It loads the type, turns
        // vadeGun into the due date son, and back-computes the last check so that the due date
        // lands on son. The Birles order puts the template first, then the derived date, then the
        // fixed fields.
        long AletEkle(string anahtar, string mus, string tur, Kayit v, int vadeGun)
        {
            var t = app.Bul("alet_turu", tr[tur]);
            string son = Tarih(vadeGun);
            // For yil_bazli types only the stamp year is stored: the due year minus
            // ceil(periyot_ay / 12). A 24-month taximeter due in year Y therefore gets Y - 2.
            // Other types get son_muayene_tarihi from Dv.AyEkle with minus periyot_ay, which is 24
            // for every tarih_bazli type here.
            var vade = t.Metin("vade_hesap") == "yil_bazli" ? new Kayit { ["son_damga_yili"] = (Cevir.Tam(son[..4]) - (long)Math.Ceiling(t.Tam("periyot_ay") / 12m)).ToString(Inv) }
                : new Kayit { ["son_muayene_tarihi"] = Dv.AyEkle(son, -(int)t.Tam("periyot_ay")) };
            // Every instrument starts with a random current seal number from MuhurNoUret.
            // ServisKaydi copies it into eski_muhur_no.
            var ek = new Kayit { ["musteri_id"] = m[mus], ["alet_turu_id"] = tr[tur], ["mevcut_muhur_no"] = MuhurNoUret(), ["durum"] = "aktif", ["kayit_tipi"] = "alet" };
            return a[anahtar] = app.Kaydet("olcu_aleti", Birles(v, vade, ek), null, null, S);
        }

        // Pump rows use kayit_tipi pompa and the akaryakit type but carry no due-date fields. The
        // branch label takes the last character of the key, so np2 becomes Ada 2 and gp1 becomes
        // Ada 1.
        void PompaEkle(string anahtar, string mus, string seri, string marka) => a[anahtar] = app.Kaydet("olcu_aleti", new Kayit
        {
            ["musteri_id"] = m[mus], ["alet_turu_id"] = tr["akaryakit"], ["kayit_tipi"] = "pompa", ["sube_adi"] = "Ada " + new string(anahtar[^1], 1),
            ["marka"] = marka, ["model"] = "Pompa 4 tabancalı", ["seri_no"] = seri, ["imal_yili"] = "2018", ["birim"] = "l", ["durum"] = "aktif"
        }, null, null, S);

        // Returns the nozzle fields only; AletEkle adds the customer, type and due date. The pump
        // id comes from a, so the pump must already be saved.
        Kayit Tabanca(string pompaAnahtar, int no, string urun, string seri, string tur = "akaryakit")
        {
            // The lpg flag switches max/min capacity (50/5 against 40/2), qmax, qmin (5 against
            // 4), brand, model and class.
            bool lpg = tur == "lpg";
            return new Kayit { ["ust_alet_id"] = a[pompaAnahtar], ["tabanca_no"] = no, ["urun_turu"] = urun,
                ["marka"] = lpg ? "Petrotec" : "Gilbarco", ["model"] = lpg ? "Euroline LPG" : "SK700-2", ["seri_no"] = seri,
                ["imal_yili"] = "2018", ["birim"] = "l", ["max_kapasite"] = lpg ? 50 : 40, ["min_kapasite"] = lpg ? 5 : 2,
                ["e_degeri"] = 0.01m, ["qmax"] = lpg ? 50 : 40, ["qmin"] = lpg ? 5 : 4, ["dogruluk_sinifi"] = lpg ? "k10" : "k05" };
        }

        // Looks a seal up by its full number, the prefix followed by the digits, as in NS001024.
        long MuhurId(string no) => app.Db.DegerTam("SELECT `id` FROM `muhur` WHERE `muhur_no` = ?", no);

        // Saves one service record with generated measurements and returns its id. It loads the
        // instrument and its type and builds the test points and readings. It then merges the
        // caller's fields over the defaults and passes the readings as the item list.
        long ServisKaydi(string aletAnahtar, long teknisyen, string zaman, string islemler, string muhurNo,
            Kayit ek = null, decimal oran = 0.6m, int? bozuk = null, bool once = false)
        {
            // A null ek becomes an empty record, so the MetinVeyaNull lookup and the Birles call
            // below work.
            ek ??= new Kayit();
            var al = app.Bul("olcu_aleti", a[aletAnahtar]);
            var t = app.Bul("alet_turu", al.Tam("alet_turu_id"));
            // mpe_carpani comes from ek when present and is kullanim otherwise. Dv.OlcumDoldur
            // fills the points from Dv.TestNoktalari using oran and bozuk.
            var olcum = Dv.OlcumDoldur(Dv.TestNoktalari(app, al, t, ek.MetinVeyaNull("mpe_carpani") ?? "kullanim", once), oran, bozuk);
            for (int z = 0; z < olcum.Count; z++)
            {
                var o = olcum[z];
                // Points with an ayar_oncesi value get a gosterge offset from yuk by the point's
                // mpe, with the sign alternating by index. With yuk 10 and mpe 0.01 this gives
                // 9.986 at even z and 10.018 at odd z.
                if (!Cevir.Bos(o["ayar_oncesi"])) o["gosterge"] = Dv.Yuvarla(o.Ondalik("yuk") + o.Ondalik("mpe") * (z % 2 == 1 ? 1.8m : -1.4m), 4);
            }
            // ek comes first in Birles, so caller fields override these defaults, for example
            // eski_muhur_durumu kirildi for g1 or ortam_sicakligi 16.0 for n1. The seal location
            // comes from konum by the type's category, with a general fallback. Both seal fields
            // stay null when no muhurNo is given.
            return app.Kaydet("servis_kaydi", Birles(ek, new Kayit
            {
                ["olcu_aleti_id"] = al.Id, ["teknisyen"] = teknisyen, ["islem_tarihi"] = zaman, ["islem_turleri"] = islemler,
                ["mpe_carpani"] = "kullanim", ["yeni_muhur_id"] = muhurNo is null ? null : MuhurId(muhurNo),
                ["muhur_konumu"] = muhurNo is null ? null : konum.GetValueOrDefault(t?.Metin("kategori") ?? "", "Gösterge arkası"),
                ["eski_muhur_no"] = al["mevcut_muhur_no"], ["eski_muhur_durumu"] = "saglam",
                ["etalon1_id"] = Dv.EtalonOner(app, t, al, teknisyen), ["ortam_sicakligi"] = 21.5m, ["onay_durumu"] = "taslak"
            }), null, olcum, S);
        }

        // Builds one line item. birim_fiyat uses the catalog price only when fiyat is null, so an
        // explicit 0 stays 0. VAT is always read from the catalog, and aciklama defaults to the
        // catalog name. A null aletAnahtar gives a line with no instrument, as for road fees.
        Kayit Kalem(string kod, string aletAnahtar, decimal miktar = 1, decimal? fiyat = null, string aciklama = null) => new()
        {
            ["urun_hizmet_id"] = u[kod], ["olcu_aleti_id"] = aletAnahtar is null ? null : a[aletAnahtar], ["miktar"] = miktar,
            ["birim_fiyat"] = fiyat ?? app.Db.DegerOndalik("SELECT `birim_fiyat` FROM `urun_hizmet` WHERE `id` = ?", u[kod]),
            ["kdv_orani"] = app.Db.DegerOndalik("SELECT `kdv_orani` FROM `urun_hizmet` WHERE `id` = ?", u[kod]),
            ["aciklama"] = aciklama ?? app.Db.DegerMetin("SELECT `ad` FROM `urun_hizmet` WHERE `id` = ?", u[kod]), ["iskonto_yuzde"] = 0
        };

        // Builds one item per instrument and saves the application with them. For each instrument
        // it takes the latest service record flagged muayeneye_hazir, ordered by islem_tarihi. If
        // one exists the item links it and uses tur; otherwise the link is null and the type is
        // periyodik.
        long Basvuru(Kayit alanlar, string[] aletler, string tur = "tamir_sonrasi")
        {
            var kalemler = new List<Kayit>();
            foreach (var aletA in aletler)
            {
                var al = app.Bul("olcu_aleti", a[aletA]);
                long son = app.Db.DegerTam("SELECT `id` FROM `servis_kaydi` WHERE `olcu_aleti_id` = ? AND `muayeneye_hazir` = 1 ORDER BY `islem_tarihi` DESC LIMIT 1", al.Id);
                // The fee is the type's muayene_harci, for example 1800 for bridge scales and 220
                // for platform scales. Every item starts as bekliyor.
                kalemler.Add(new Kayit { ["olcu_aleti_id"] = al.Id, ["servis_kaydi_id"] = son != 0 ? son : null, ["muayene_turu"] = son != 0 ? tur : "periyodik",
                    ["harc"] = app.Db.DegerOndalik("SELECT `muayene_harci` FROM `alet_turu` WHERE `id` = ?", al.Tam("alet_turu_id")), ["sonuc"] = "bekliyor" });
            }
            return app.Kaydet("muayene_basvuru", alanlar, null, kalemler, S);
        }

        // Re-saves every existing item under its own id, copying the stored fields and adding a
        // result. The application itself moves to muayene_yapildi.
        void Sonuclandir(long bid, Dictionary<long, (string, string)> sonuclar, string tarih)
        {
            var kalemler = new List<Kayit>();
            foreach (var kalem in app.Kalemler("muayene_basvuru", bid))
            {
                // Instruments missing from sonuclar become uygun with no reason.
                var s = sonuclar.TryGetValue(kalem.Tam("olcu_aleti_id"), out var v) ? v : ("uygun", null);
                // uygun items get damga_yili from the first four characters of tarih and a random
                // D- number. Any other result stores null for both fields.
                kalemler.Add(new Kayit { ["id"] = kalem.Id, ["olcu_aleti_id"] = kalem["olcu_aleti_id"], ["servis_kaydi_id"] = kalem["servis_kaydi_id"], ["muayene_turu"] = kalem["muayene_turu"], ["harc"] = kalem["harc"],
                    ["sonuc"] = s.Item1, ["muayene_tarihi"] = tarih, ["damga_yili"] = s.Item1 == "uygun" ? tarih[..4] : null,
                    ["damga_no"] = s.Item1 == "uygun" ? "D-" + Sayi(100000, 999999).ToString(Inv) : null, ["ret_nedeni"] = s.Item2 });
            }
            app.Kaydet("muayene_basvuru", new Kayit { ["durum"] = "muayene_yapildi" }, bid, kalemler, S);
        }

        // Loads full instrument records in the order of the keys, the form passed to
        // Dv.TopluTeklif.
        List<Kayit> Aletler(string[] anahtarlar) => [.. anahtarlar.Select(x => app.Bul("olcu_aleti", a[x]))];
    }

    /// <summary>
    /// Merges records from left to right and keeps the first value seen for each field, so earlier
    /// arguments override later ones. In AletEkle, Birles(v, vade, ek) keeps the template fields
    /// ahead of the computed date and the fixed fields.
    /// </summary>
    private static Kayit Birles(params Kayit[] parcalar)
    {
        var sonuc = new Kayit();
        foreach (var parca in parcalar)
            foreach (var (alan, deger) in parca)
                if (!sonuc.ContainsKey(alan)) sonuc[alan] = deger;
        return sonuc;
    }

    /// <summary>
    /// Lowercase hex of the MD5 hash of the UTF-8 bytes, 32 characters long. It fills the ettn
    /// values of the closed orders.
    /// </summary>
    private static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// ES prefix followed by a random number drawn with bounds 40000 and 49999. It fills
    /// mevcut_muhur_no for every instrument saved through AletEkle.
    /// </summary>
    internal static string MuhurNoUret() => "ES" + Sayi(40000, 49999).ToString(Inv);
}
