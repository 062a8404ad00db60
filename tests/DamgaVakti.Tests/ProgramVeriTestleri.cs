/*
 * Data-rule tests run against the fixture's database through Uygulama's settings, save, delete and
 * lookup calls. The assertions read back stored rows to see what the save and delete paths filled
 * in, refused or left untouched. Some tests log in as another role mid-body; GeriAlarak rolls back
 * the data and logs the owner back in afterwards.
 */
namespace DamgaVakti.Tests;

/// <summary>Data rules through the program's own schema, hooks and demo.</summary>
[Collection("program")]
public sealed class ProgramVeriTestleri(ProgramFixture f)
{
    [Fact]
    public void Sektor_ayarlari_sektor_onekiyle_okunur_yoksa_cagiranin_varsayilani() => f.GeriAlarak(app =>
    {
        // The demo writes "sektor_yetki_belge_no"; the documents read "yetki_belge_no".
        Assert.Equal("SYB-16-0427", app.SektorAyarMetin("yetki_belge_no", ""));
        // Before anything is written the caller's default comes back; the setting is then written
        // under its sektor_ prefixed key and read back without the prefix.
        Assert.Equal(90, app.SektorAyarTam("yaklasan_gun", 90));
        app.AyarYaz("sektor_yaklasan_gun", 30);
        app.AyarYaz("sektor_max_iskonto", "yok");
        Assert.Equal(30, app.SektorAyarTam("yaklasan_gun", 90));
        // A stored value that does not parse as a decimal falls back to the caller's default of
        // 10.
        Assert.Equal(10m, app.SektorAyarOndalik("max_iskonto", 10m));
        Assert.Equal("Nilüfer Ölçü Aletleri Servis Ltd. Şti.", app.Ayar("firma_adi"));
        Assert.Equal("yok", app.Ayar("olmayan", "yok"));
    });

    [Fact]
    public void Pompa_silinince_tabancalar_ayrilir_servis_gecmisi_olan_alet_silinmez() => f.GeriAlarak(app =>
    {
        // The pump is found by serial number, its first gun through ust_alet_id, and the
        // instrument of the oldest service record.
        long pompa = app.Db.DegerTam("SELECT `id` FROM `olcu_aleti` WHERE `seri_no` = 'PTC-2019-1206'");
        long tabanca = app.Db.DegerTam("SELECT `id` FROM `olcu_aleti` WHERE `ust_alet_id` = ? ORDER BY `id` LIMIT 1", pompa);
        long servisli = app.Db.DegerTam("SELECT `olcu_aleti_id` FROM `servis_kaydi` ORDER BY `id` LIMIT 1");

        // An instrument with service history cannot be deleted, and the error names the service
        // history.
        Assert.Contains("Servis geçmişi", Assert.Throws<Hata>(() => app.Sil("olcu_aleti", servisli)).Message);
        app.Sil("olcu_aleti", pompa);

        Assert.NotNull(app.Bul("olcu_aleti", servisli));
        Assert.Null(app.Bul("olcu_aleti", pompa));
        // Deleting the pump keeps the gun but clears its ust_alet_id.
        Assert.Null(app.Bul("olcu_aleti", tabanca)!["ust_alet_id"]);
    });

    [Fact]
    public void Kismi_kayit_saklanani_korur_ve_kancalar_butun_kaydi_gorur() => f.GeriAlarak(app =>
    {
        // A new instrument saved with a padded serial comes back with status aktif and an alet_no
        // of AL plus five digits.
        long id = app.Kaydet("olcu_aleti", new Kayit
        {
            ["musteri_id"] = app.Db.DegerTam("SELECT MIN(`id`) FROM `musteri`"), ["alet_turu_id"] = app.Db.DegerTam("SELECT MIN(`id`) FROM `alet_turu`"),
            ["seri_no"] = " yeni-01 ", ["son_muayene_tarihi"] = Tr.Bugun(),
        });
        var alet = app.Bul("olcu_aleti", id)!;
        Assert.Equal("aktif", alet["durum"]);
        Assert.Matches("^AL-\\d{5}$", alet.Metin("alet_no"));

        // A partial save sending only durum changes that field alone.
        app.Kaydet("olcu_aleti", new Kayit { ["durum"] = "arizali" }, id);
        var sonra = app.Bul("olcu_aleti", id)!;
        Assert.Equal("yeni-01", sonra["seri_no"]);
        // The serial stays trimmed, its normalised form is upper-cased with the Turkish dotted İ
        // and without the hyphen, and the derived next inspection date is unchanged.
        Assert.Equal("YENİ01", sonra["seri_no_norm"]);
        Assert.Equal(alet["sonraki_muayene_tarihi"], sonra["sonraki_muayene_tarihi"]);
        Assert.Equal("arizali", sonra["durum"]);
    });
    [Fact]
    public void Is_emri_duzenlemesi_yalniz_degisen_alanlar_ve_kalemsiz_kaydedilir() => f.GeriAlarak(app =>
    {
        // What the record form sends on an edit: the changed fields only, and null lines when the grid was untouched.
        long tamam = app.Db.DegerTam("SELECT `id` FROM `is_emri` WHERE `durum` = 'tamamlandi' ORDER BY `id` LIMIT 1");
        // The accounting role may not change the planned time of a completed work order, but may
        // set its invoice fields.
        app.Kimlik.OturumAc(app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `rol` = 'muhasebe'"));
        Assert.Contains("yalnızca fatura", Assert.Throws<Hata>(() => app.Kaydet("is_emri", new Kayit { ["planlanan_saat"] = "07:00" }, tamam)).Message);
        app.Kaydet("is_emri", new Kayit { ["fatura_durumu"] = "kesildi", ["fatura_no"] = "GIB2026000000123" }, tamam);
        Assert.Equal("kesildi", app.Bul("is_emri", tamam)!.Metin("fatura_durumu"));

        // A technician-assigned work order with a line whose unit price differs from the product's
        // list price by more than half a cent.
        var satir = app.Db.Satir("SELECT e.`id`, e.`atanan` FROM `is_emri` e JOIN `is_emri_kalem` k ON k.`is_emri_id` = e.`id` JOIN `urun_hizmet` u ON u.`id` = k.`urun_hizmet_id` "
            + "JOIN `sistem_kullanici` s ON s.`id` = e.`atanan` WHERE s.`rol` = 'teknisyen' AND ABS(k.`birim_fiyat` - u.`birim_fiyat`) > 0.005 ORDER BY e.`id` LIMIT 1")!;
        long isEmri = satir.Id;
        var kalemler = app.Kalemler("is_emri", isEmri);
        app.Kimlik.OturumAc(satir.Tam("atanan"));
        // Resending the stored lines is refused for the assigned technician, because a line price
        // differs from the product price.
        Assert.Contains("birim fiyatı değiştiremez", Assert.Throws<Hata>(() => app.Kaydet("is_emri", new Kayit(), isEmri, kalemler)).Message);
        // Passing null lines saves the field change and leaves the lines as they were, with the
        // same ids in the same order.
        app.Kaydet("is_emri", new Kayit { ["planlanan_saat"] = "07:00" }, isEmri, null);
        Assert.Equal("07:00", app.Bul("is_emri", isEmri)!.Metin("planlanan_saat"));
        Assert.Equal(kalemler.Select(k => k.Id), app.Kalemler("is_emri", isEmri).Select(k => k.Id));
    });
}
