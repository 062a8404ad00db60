/*
 * Checks the data layer of Uygulama against a small private schema: a "fis" header table with
 * automatic numbering and VAT totals, its line table "fis_kalem", and an "ofis" role. Each test
 * instance opens its own temporary database file through a GUID-based name, and Dispose closes the
 * app before deleting that file and its -wal and -shm companions. Hooks are registered on the
 * shared Davranis d after the app is built, and they still fire. They append to iz, so the tests
 * can assert the exact order and contents of the hook calls.
 */
using System.IO;

namespace DamgaVakti.Tests;

/// <summary>The data layer's rules on a small schema of their own: save order, defaults, numbering, lines, totals, conditions, transactions.</summary>
public sealed class VeriKatmaniTestleri : IDisposable
{
    /// <summary>
    /// The numbering pattern yields F-{year}/001, with n padded to three digits. "toplam": "kdv"
    /// makes the app fill net_toplam and genel_toplam from the lines linked through fis_id. The
    /// ofis role may write only fis.
    /// </summary>
    private const string SemaJson = """
        {"tablolar": [
          {"ad": "fis", "baslik": "Fişler", "tekil": "Fiş", "gorunum": "no", "numara": {"alan": "no", "bicim": "F-{yil}/{n}", "hane": 3},
           "kalem": {"tablo": "fis_kalem", "baglanti": "fis_id"}, "toplam": "kdv", "alanlar": [
            {"ad": "no", "etiket": "No", "tur": "metin"},
            {"ad": "aciklama", "etiket": "Açıklama", "tur": "metin", "zorunlu": true},
            {"ad": "durum", "etiket": "Durum", "tur": "secim", "secenekler": {"acik": "Açık", "kapali": "Kapalı"}, "varsayilan": "acik"},
            {"ad": "tarih", "etiket": "Tarih", "tur": "tarih"},
            {"ad": "adet", "etiket": "Adet", "tur": "tam"},
            {"ad": "sahip", "etiket": "Sahip", "tur": "referans", "referans": "sistem_kullanici"},
            {"ad": "net_toplam", "etiket": "Net", "tur": "para"},
            {"ad": "genel_toplam", "etiket": "Genel", "tur": "para"}]},
          {"ad": "fis_kalem", "baslik": "Fiş kalemleri", "tekil": "Fiş kalemi", "alanlar": [
            {"ad": "fis_id", "etiket": "Fiş", "tur": "referans", "referans": "fis"},
            {"ad": "miktar", "etiket": "Miktar", "tur": "ondalik"},
            {"ad": "birim_fiyat", "etiket": "Birim fiyat", "tur": "para"},
            {"ad": "iskonto_yuzde", "etiket": "İskonto", "tur": "ondalik"},
            {"ad": "kdv_orani", "etiket": "KDV", "tur": "ondalik"}]}],
         "roller": [{"ad": "ofis", "etiket": "Ofis", "yaz": ["fis"]}]}
        """;

    private readonly string yol = Path.Combine(Path.GetTempPath(), "cy-veri-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly Davranis d = new();
    private readonly List<string> iz = [];
    private readonly Uygulama app;

    /// <summary>
    /// d is handed to Uygulama, so hooks added to it later in a test still take effect on this app.
    /// </summary>
    public VeriKatmaniTestleri() => app = new Uygulama(yol, Sema.Oku(SemaJson), d);

    public void Dispose()
    {
        // The app is disposed first so that no open connection still holds the files when they are
        // deleted.
        app.Dispose();
        foreach (var ek in new[] { "", "-wal", "-shm" }) File.Delete(yol + ek);
    }

    /// <summary>
    /// An id of 0 adds a new line on save, while the id of an existing line updates that line in
    /// place.
    /// </summary>
    private static Kayit Kalem(decimal miktar, decimal fiyat, decimal iskonto, decimal kdv, long id = 0) => new()
    {
        ["id"] = id, ["miktar"] = miktar, ["birim_fiyat"] = fiyat, ["iskonto_yuzde"] = iskonto, ["kdv_orani"] = kdv,
    };

    [Fact]
    public void Kaydet_kancalari_birlesik_kayitla_sirayla_calisir_numara_ve_varsayilan_yalniz_eklemede()
    {
        // The before-save hook receives the merged record. On the third save only adet is passed,
        // yet the hook sees the stored no and aciklama, and eski is set only on update. On an
        // insert, the default durum=acik is already applied here, but no is still empty because
        // the number is assigned after this hook.
        d.KaydetOnce("fis", (k, eski, a, kalemler) =>
        {
            iz.Add($"once no={k.Metin("no")} aciklama={k.Metin("aciklama")} durum={k.Metin("durum")} eski={eski is not null}");
            return k;
        });
        d.KaydetSonra("fis", (k, eski, a, kalemler) => iz.Add($"sonra id={k.Id} no={k.Metin("no")}"));

        long id = app.Kaydet("fis", new Kayit { ["aciklama"] = "ilk" }, null, null, KaydetSecenek.SessizSecenek);
        long ikinci = app.Kaydet("fis", new Kayit { ["aciklama"] = "ikinci", ["durum"] = "kapali" }, null, null, KaydetSecenek.SessizSecenek);
        // The string "3" is stored as the long 3, and aciklama is kept because fields that are not
        // passed stay unchanged.
        app.Kaydet("fis", new Kayit { ["adet"] = "3" }, id, null, KaydetSecenek.SessizSecenek);

        // The expected number uses the app's own clock, Saat.Bugun, not the system date.
        var yil = Saat.Bugun.Year;
        Assert.Equal(
        [
            "once no= aciklama=ilk durum=acik eski=False", $"sonra id={id} no=F-{yil}/001",
            "once no= aciklama=ikinci durum=kapali eski=False", $"sonra id={ikinci} no=F-{yil}/002",
            $"once no=F-{yil}/001 aciklama=ilk durum=acik eski=True", $"sonra id={id} no=F-{yil}/001",
        ], iz);
        var kayit = app.Bul("fis", id)!;
        Assert.Equal(3L, kayit["adet"]);
        Assert.Equal("ilk", kayit["aciklama"]);
        // Two inserts give exactly two 'ekle' audit rows, so the update adds no 'ekle' entry.
        Assert.Equal(2, app.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'ekle'"));
    }

    [Fact]
    public void Kaydet_sonrasi_hata_verirse_satir_kalemler_ve_ic_kayitlar_geri_alinir()
    {
        // The after-save hook saves a second record through a and then throws. The assertions
        // below show that both records and the line are gone, so the nested save runs inside the
        // outer save's transaction.
        d.KaydetSonra("fis", (k, eski, a, kalemler) =>
        {
            if (k.Metin("aciklama") != "bozuk") return;
            a.Kaydet("fis", new Kayit { ["aciklama"] = "iç kayıt" }, null, null, KaydetSecenek.SessizSecenek);
            throw new Hata("kural");
        });

        var hata = Assert.Throws<Hata>(() => app.Kaydet("fis", new Kayit { ["aciklama"] = "bozuk" }, null, [Kalem(1, 10, 0, 20)]));

        Assert.Equal("kural", hata.Message);
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `fis`"));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `fis_kalem`"));
        // The numbering starts over, as nothing of the failed save stays.
        app.Kaydet("fis", new Kayit { ["aciklama"] = "sağlam" });
        Assert.EndsWith("/001", app.Db.DegerMetin("SELECT `no` FROM `fis` WHERE `aciklama` = 'sağlam'"));
    }

    [Fact]
    public void Kalemler_verilince_degistirilir_null_ise_kalir_ve_toplamlar_hesaplanir()
    {
        long id = app.Kaydet("fis", new Kayit { ["aciklama"] = "teklif" }, null, [Kalem(2, 100, 10, 20), Kalem(1, 120, 0, 0), Kalem(3, 0.335m, 0, 20)]);
        var fis = app.Bul("fis", id)!;
        // 2 × 100 less 10 % = 180 (VAT 36); 120 without VAT; 3 × 0.335 = 1.005 → 1.01 (VAT 0.20).
        Assert.Equal(301.01m, fis.Ondalik("net_toplam"));
        // Each line is rounded to cents before summing, so genel = 301.01 net + 36 + 0.20 VAT =
        // 337.21.
        Assert.Equal(337.21m, fis.Ondalik("genel_toplam"));

        var kalemler = app.Kalemler("fis", id);
        // The given lines replace the stored set. The line with an existing id is updated, lines
        // left out are deleted, and the line with id 0 is inserted. The empty header keeps its
        // fields, and the totals become 50 × 1.2 + 40 = 100.
        app.Kaydet("fis", new Kayit(), id, [Kalem(1, 50, 0, 20, kalemler[0].Id), Kalem(4, 10, 0, 0)]);
        var yeni = app.Kalemler("fis", id);
        Assert.Equal(2, yeni.Count);
        Assert.Equal(kalemler[0].Id, yeni[0].Id);
        Assert.Equal(50m, yeni[0].Ondalik("birim_fiyat"));
        Assert.DoesNotContain(yeni, k => k.Id == kalemler[1].Id || k.Id == kalemler[2].Id);
        Assert.Equal(100m, app.Bul("fis", id)!.Ondalik("genel_toplam"));

        // With no lines argument, the existing lines are left as they are and the totals stay at
        // 100.
        app.Kaydet("fis", new Kayit { ["aciklama"] = "yalnız başlık" }, id);
        Assert.Equal(yeni.Select(k => k.Id), app.Kalemler("fis", id).Select(k => k.Id));
        Assert.Equal(100m, app.Bul("fis", id)!.Ondalik("genel_toplam"));
    }

    [Fact]
    public void Kaydet_alanlari_dogrular_ve_tarihi_duzenler()
    {
        // All field errors arrive in one DogrulamaHatasi: aciklama is required, "üç" is not an
        // integer, and 31 February is not a valid date.
        var hata = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("fis", new Kayit { ["adet"] = "üç", ["tarih"] = "31.02.2026" }));
        Assert.Equal(new[] { "aciklama", "adet", "tarih" }, hata.Hatalar.Keys.Order());

        // A dd.MM.yyyy date is stored as yyyy-MM-dd, and an empty string for an integer field is
        // stored as null.
        long id = app.Kaydet("fis", new Kayit { ["aciklama"] = "x", ["tarih"] = "14.12.2026", ["adet"] = "" });
        Assert.Equal("2026-12-14", app.Bul("fis", id)!["tarih"]);
        Assert.Null(app.Bul("fis", id)!["adet"]);
        Assert.Equal("Açık", app.Goster("fis", "durum", "acik"));
    }

    [Fact]
    public void Kosul_islecleri_liste_null_ve_oturumdaki_kullanici()
    {
        // The user is logged in so that ":kullanici" resolves to this user's id.
        long kullanici = app.KullaniciOlustur("Ayşe", "ayse@ornek.com.tr", "gizli", "ofis");
        app.Kimlik.OturumAc(kullanici);
        foreach (var (aciklama, adet, sahip) in new[] { ("elma", 1L, (long?)kullanici), ("armut", 5L, null), ("Elmas", 9L, null) })
            app.Kaydet("fis", new Kayit { ["aciklama"] = aciklama, ["adet"] = adet, ["sahip"] = sahip });

        // The keys take the form "field operator". Ordering by adet fixes the result order as elma
        // 1, armut 5, Elmas 9.
        string[] Ara(Kosul k) => app.Listele("fis", k, "adet ASC").Select(f => f.Metin("aciklama")).ToArray();
        Assert.Equal(["armut", "Elmas"], Ara(new Kosul { ["adet >="] = 5 }));
        Assert.Equal(["elma"], Ara(new Kosul { ["adet <"] = 5 }));
        Assert.Equal(["elma", "armut"], Ara(new Kosul { ["adet <="] = 5, ["adet >"] = 0 }));
        // Several keys are combined with AND, and "ara" matches a substring.
        Assert.Equal(["armut"], Ara(new Kosul { ["adet <>"] = 1, ["aciklama ara"] = "r" }));
        // "elma" also matches "Elmas", so the substring match ignores case here.
        Assert.Equal(["elma", "Elmas"], Ara(new Kosul { ["aciklama ara"] = "elma" }));
        // A list value matches any of its items. An empty list matches no rows rather than
        // failing.
        Assert.Equal(["elma", "armut"], Ara(new Kosul { ["adet"] = new List<long> { 1, 5 } }));
        Assert.Empty(Ara(new Kosul { ["adet"] = Array.Empty<long>() }));
        // A null value matches rows where the field is empty.
        Assert.Equal(["armut", "Elmas"], Ara(new Kosul { ["sahip"] = null }));
        Assert.Equal(["elma"], Ara(new Kosul { ["sahip"] = ":kullanici" }));
        // A condition on a field the table lacks throws Hata.
        Assert.Throws<Hata>(() => Ara(new Kosul { ["yok"] = 1 }));
        // Sorted descending (9, 5, 1), the last two arguments give a single row, the second one.
        Assert.Single(app.Listele("fis", null, "adet DESC", 1, 1), f => f.Metin("aciklama") == "armut");
    }

    [Fact]
    public void Db_liste_degiskeni_yer_tutuculari_doldurur_ic_ice_islem_kendi_isini_geri_alir()
    {
        foreach (var a in new[] { "a", "b", "c", "d", "e" }) app.Kaydet("fis", new Kayit { ["aciklama"] = a });
        // A list argument fills consecutive placeholders. Below, an array fills two placeholders
        // and the following 0 fills the third.
        Assert.Equal(4, app.Db.DegerTam("SELECT COUNT(*) FROM `fis` WHERE `aciklama` IN (?, ?, ?, ?)", new List<object> { "a", "b", "c", "d" }));
        Assert.Equal(2, app.Db.DegerTam("SELECT COUNT(*) FROM `fis` WHERE `aciklama` IN (?, ?) AND `id` > ?", new[] { "a", "e" }, 0));
        // Too few values for the placeholders throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => app.Db.DegerTam("SELECT COUNT(*) FROM `fis` WHERE `aciklama` IN (?, ?)", "a"));
        // When no row is found, DegerTam gives 0 and DegerMetin gives null.
        Assert.Equal(0, app.Db.DegerTam("SELECT `id` FROM `fis` WHERE `aciklama` = ?", "yok"));
        Assert.Null(app.Db.DegerMetin("SELECT `no` FROM `fis` WHERE `aciklama` = ?", "yok"));

        // An inner transaction that throws undoes only its own update, and the outer one still
        // commits adet = 1 on all five rows.
        app.Db.Islem(() =>
        {
            app.Db.Sorgu("UPDATE `fis` SET `adet` = 1");
            Assert.Throws<Hata>(() => app.Db.Islem(() =>
            {
                app.Db.Sorgu("UPDATE `fis` SET `adet` = 2");
                throw new Hata("iç");
            }));
        });
        Assert.Equal(5, app.Db.DegerTam("SELECT COUNT(*) FROM `fis` WHERE `adet` = 1"));
        // Here the inner transaction completes, but the outer one throws, which also undoes the
        // inner update. The count below therefore stays at 5 with adet = 1.
        Assert.Throws<Hata>(() => app.Db.Islem(() =>
        {
            app.Db.Islem(() => app.Db.Sorgu("UPDATE `fis` SET `adet` = 3"));
            throw new Hata("dış");
        }));
        Assert.Equal(5, app.Db.DegerTam("SELECT COUNT(*) FROM `fis` WHERE `adet` = 1"));
    }

    [Fact]
    public void Sil_once_kancasi_hata_verirse_durur_yoksa_kalemlerle_siler()
    {
        // A before-delete hook that throws stops the delete, and the record and its line stay. A
        // delete that goes through removes the lines too and writes one 'sil' audit row.
        d.SilOnce("fis", (k, a) =>
        {
            if (k.Metin("durum") == "kapali") throw new Hata("Kapalı fiş silinemez.");
        });
        long kapali = app.Kaydet("fis", new Kayit { ["aciklama"] = "k", ["durum"] = "kapali" }, null, [Kalem(1, 1, 0, 0)]);
        long acik = app.Kaydet("fis", new Kayit { ["aciklama"] = "a" }, null, [Kalem(1, 1, 0, 0)]);

        Assert.Equal("Kapalı fiş silinemez.", Assert.Throws<Hata>(() => app.Sil("fis", kapali)).Message);
        app.Sil("fis", acik);

        Assert.NotNull(app.Bul("fis", kapali));
        Assert.Single(app.Kalemler("fis", kapali));
        Assert.Null(app.Bul("fis", acik));
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `fis_kalem`"));
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'sil' AND `kayit_id` = ?", acik));
    }

    [Fact]
    public void Kullanicilar_giris_ve_rol_izinleri()
    {
        // With no one logged in, Izin allows writing to fis_kalem.
        Assert.True(app.Kimlik.Izin("fis_kalem", "yaz"));
        long ofis = app.KullaniciOlustur("Selin Arslan", "ofis@demo.local", "Demo1234", "ofis");
        // Creating a second user with an e-mail address already in use throws.
        Assert.Throws<Hata>(() => app.KullaniciOlustur("Başka", "ofis@demo.local", "x", "ofis"));

        // A failed login leaves no session user.
        Assert.False(app.Kimlik.Giris("ofis@demo.local", "yanlis"));
        Assert.Null(app.Kimlik.Kullanici);
        // Logging in succeeds with "ofis", not only with the full address. The session record does
        // not expose the sifre field.
        Assert.True(app.Kimlik.Giris("ofis", "Demo1234"));
        Assert.Equal(ofis, app.Kimlik.Kullanici!.Id);
        Assert.Null(app.Kimlik.Kullanici["sifre"]);
        Assert.Equal("Selin Arslan", app.KullaniciAdi(ofis));

        Assert.True(app.Kimlik.Izin("fis", "yaz"));
        Assert.False(app.Kimlik.Izin("fis_kalem", "yaz"));
        Assert.True(app.Kimlik.Izin("fis_kalem", "oku"));
        // RolIzinli is true when any of the given roles matches the user's role.
        Assert.True(app.Kimlik.RolIzinli("ofis", "muhasebe"));
        Assert.False(app.Kimlik.RolIzinli("teknisyen"));

        // The yonetici role, which the schema does not declare, passes both checks that ofis
        // fails.
        app.Kimlik.OturumAc(app.KullaniciOlustur("Yönetici", "y@demo.local", "x", "yonetici"));
        Assert.True(app.Kimlik.Izin("fis_kalem", "yaz"));
        Assert.True(app.Kimlik.RolIzinli("teknisyen"));
    }
}
