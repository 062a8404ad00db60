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
        Assert.Equal(90, app.SektorAyarTam("yaklasan_gun", 90));
        app.AyarYaz("sektor_yaklasan_gun", 30);
        app.AyarYaz("sektor_max_iskonto", "yok");
        Assert.Equal(30, app.SektorAyarTam("yaklasan_gun", 90));
        Assert.Equal(10m, app.SektorAyarOndalik("max_iskonto", 10m));
        Assert.Equal("Nilüfer Ölçü Aletleri Servis Ltd. Şti.", app.Ayar("firma_adi"));
        Assert.Equal("yok", app.Ayar("olmayan", "yok"));
    });

    [Fact]
    public void Pompa_silinince_tabancalar_ayrilir_servis_gecmisi_olan_alet_silinmez() => f.GeriAlarak(app =>
    {
        long pompa = app.Db.DegerTam("SELECT `id` FROM `olcu_aleti` WHERE `seri_no` = 'PTC-2019-1206'");
        long tabanca = app.Db.DegerTam("SELECT `id` FROM `olcu_aleti` WHERE `ust_alet_id` = ? ORDER BY `id` LIMIT 1", pompa);
        long servisli = app.Db.DegerTam("SELECT `olcu_aleti_id` FROM `servis_kaydi` ORDER BY `id` LIMIT 1");

        Assert.Contains("Servis geçmişi", Assert.Throws<Hata>(() => app.Sil("olcu_aleti", servisli)).Message);
        app.Sil("olcu_aleti", pompa);

        Assert.NotNull(app.Bul("olcu_aleti", servisli));
        Assert.Null(app.Bul("olcu_aleti", pompa));
        Assert.Null(app.Bul("olcu_aleti", tabanca)!["ust_alet_id"]);
    });

    [Fact]
    public void Kismi_kayit_saklanani_korur_ve_kancalar_butun_kaydi_gorur() => f.GeriAlarak(app =>
    {
        long id = app.Kaydet("olcu_aleti", new Kayit
        {
            ["musteri_id"] = app.Db.DegerTam("SELECT MIN(`id`) FROM `musteri`"), ["alet_turu_id"] = app.Db.DegerTam("SELECT MIN(`id`) FROM `alet_turu`"),
            ["seri_no"] = " yeni-01 ", ["son_muayene_tarihi"] = Tr.Bugun(),
        });
        var alet = app.Bul("olcu_aleti", id)!;
        Assert.Equal("aktif", alet["durum"]);
        Assert.Matches("^AL-\\d{5}$", alet.Metin("alet_no"));

        app.Kaydet("olcu_aleti", new Kayit { ["durum"] = "arizali" }, id);
        var sonra = app.Bul("olcu_aleti", id)!;
        Assert.Equal("yeni-01", sonra["seri_no"]);
        Assert.Equal("YENİ01", sonra["seri_no_norm"]);
        Assert.Equal(alet["sonraki_muayene_tarihi"], sonra["sonraki_muayene_tarihi"]);
        Assert.Equal("arizali", sonra["durum"]);
    });
}
