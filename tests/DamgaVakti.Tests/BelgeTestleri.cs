/*
 * Tests that render documents and CSV exports from the demo data and check their text and file
 * names. Each test runs through f.GeriAlarak, which runs the body inside a database transaction
 * and then throws to roll it back, so writes such as cancelling an application never reach the
 * next test. PDFs are read back with PdfPig and their words joined into one string for
 * Assert.Contains. CSV files are checked for a UTF-8 byte order mark and split into rows. Files
 * the code would open are not opened: the fixture's Ileti.Acici records each path in f.Acilanlar,
 * and notifications land in f.Bildirimler.
 */
using System.IO;
using System.Text;
using CY.Arayuz;
using CY.Belge;
using UglyToad.PdfPig;

namespace DamgaVakti.Tests;

/// <summary>The registered documents, the seal handover record and the CSV exports, made for demo records.</summary>
[Collection("program")]
public sealed class BelgeTestleri(ProgramFixture f)
{
    /// <summary>
    /// Joins every word of every page with one space, so multi-word phrases in the expectations
    /// match only when the PDF's words sit next to each other in that order; original spacing and
    /// line breaks are lost.
    /// </summary>
    private static string Metin(BelgeYazici b)
    {
        using var pdf = PdfDocument.Open(b.Pdf());
        return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    private static string[] Csv(string yol)
    {
        var bayt = File.ReadAllBytes(yol);
        // The file must start with the three-byte UTF-8 byte order mark, and only the bytes after
        // it are decoded.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bayt[..3]);
        // Rows are split on CRLF and empty entries dropped, so a trailing line break adds no row
        // and the length equals the header plus the data rows.
        return Encoding.UTF8.GetString(bayt[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void Ayar_raporu_servis_kaydinin_olcum_ve_muhur_bilgisini_basar() => f.GeriAlarak(app =>
    {
        // The service record whose new seal is NS001001; the `!` assumes the demo holds exactly
        // such a row.
        var servis = app.Db.Satir("SELECT * FROM `servis_kaydi` WHERE `yeni_muhur_id` = (SELECT `id` FROM `muhur` WHERE `muhur_no` = 'NS001001')")!;
        var metin = Metin(BelgeServisi.KayitBelgesi(app, "servis_kaydi", servis.Id, "ayar-raporu"));

        foreach (var beklenen in new[] { "Ayar raporu", servis.Metin("servis_no"), "BS30-218907", "NS001001", "Ayar öncesi ölçümler", "Ayar sonrası ölçümler",
                     "UYGUN", "Emre Demir", "SYB-16-0427", "Nilüfer Ölçü Aletleri Servis Ltd. Şti.", "Kardelen Market Zinciri A.Ş." })
            Assert.Contains(beklenen, metin);
    });

    [Fact]
    public void Basvuru_dilekcesi_kurumu_aletleri_ve_harci_basar_iptal_basvuruda_hazirlanmaz() => f.GeriAlarak(app =>
    {
        var basvuru = app.Db.Satir("SELECT * FROM `muayene_basvuru` WHERE `durum` = 'randevu_verildi'")!;
        // The petition is built for an application that already has an appointment.
        var metin = Metin(BelgeServisi.KayitBelgesi(app, "muayene_basvuru", basvuru.Id, "basvuru-dilekcesi"));

        foreach (var beklenen in new[] { "BURSA SANAYİ VE TEKNOLOJİ İL MÜDÜRLÜĞÜ", basvuru.Metin("basvuru_no"), "3 adet ölçü aletinin", "360,00 ₺",
                     basvuru.Metin("dekont_no"), "BS30-218907", "SW1-55210", "Murat Kaya" })
            Assert.Contains(beklenen, metin);

        // Once the application is cancelled, both the petition and the receipt are refused with
        // Hata.
        app.Kaydet("muayene_basvuru", new Kayit { ["durum"] = "iptal" }, basvuru.Id);
        Assert.Throws<Hata>(() => BelgeServisi.KayitBelgesi(app, "muayene_basvuru", basvuru.Id, "basvuru-dilekcesi"));
        Assert.Throws<Hata>(() => BelgeServisi.KayitBelgesi(app, "muayene_basvuru", basvuru.Id, "makbuz"));
    });

    [Fact]
    public void Makbuz_tutari_yaziyla_basar_ve_yazdir_pdf_dosyasini_acar() => f.GeriAlarak(app =>
    {
        // The collection with an amount of 1000, which the receipt must print in Turkish number
        // format and spelled out in words.
        var tahsilat = app.Db.Satir("SELECT * FROM `tahsilat` WHERE `tutar` = 1000")!;
        var metin = Metin(BelgeServisi.KayitBelgesi(app, "tahsilat", tahsilat.Id, "makbuz"));
        foreach (var beklenen in new[] { tahsilat.Metin("makbuz_no"), "Kardelen Market Zinciri A.Ş.", "1.000,00 ₺", "bin Türk lirası", "Havale / EFT", "Selin Arslan" })
            Assert.Contains(beklenen, metin);

        // Gezgin.Yazdir works through the Uygulama that the fixture assigned to Gezgin.Uygulama.
        // It must produce exactly one opened path, a .pdf under DisaAktar.Klasor, whose first four
        // bytes are the PDF signature.
        Gezgin.Yazdir("tahsilat", tahsilat.Id, "makbuz");
        var yol = Assert.Single(f.Acilanlar);
        Assert.EndsWith(".pdf", yol);
        Assert.StartsWith(DisaAktar.Klasor, yol);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(yol)[..4]));
    });

    [Fact]
    public void Zimmet_tutanagi_teknisyenin_zimmetindeki_muhurleri_listeler() => f.GeriAlarak(app =>
    {
        long emre = app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `eposta` = 'teknisyen@demo.local'");
        // The NS seals currently held by the technician; NotEmpty keeps the range-summary check
        // below from passing on an empty list.
        var nolar = app.Db.Kolon("SELECT `muhur_no` FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ? AND `muhur_no` LIKE 'NS%'", emre).Select(Cevir.Metin).ToList();
        Assert.NotEmpty(nolar);

        // The prefix is given in lower case and the bounds high-to-low, one without leading zeros.
        // The document must still list exactly the technician's seals, summarised the same way
        // Dv.AralikOzeti summarises them.
        var metin = Metin(MuhurZimmetSayfasi.TutanakBelgesi(app, "zimmet", emre, "ns", "1025", "001001"));

        foreach (var beklenen in new[] { "Mühür zimmet tutanağı", "Emre Demir", Dv.AralikOzeti(nolar), "Adet " + nolar.Count, "SYB-16-0427", "Teslim alan" })
            Assert.Contains(beklenen, metin);
        Assert.DoesNotContain("NS000001", metin);

        // A return over a range that reaches into stock lists only the seals handed back.
        var (iade, atlanan) = Dv.MuhurZimmet(app, "iade", "NS", "001041", "001060", null);
        // The return range runs past the seals the technician holds, and NS001060 comes back among
        // the skipped numbers.
        Assert.Contains("NS001060", atlanan);
        // Technician id 0 with the returned list: the record is built from the seals actually
        // handed back.
        metin = Metin(MuhurZimmetSayfasi.TutanakBelgesi(app, "iade", 0, "NS", "001041", "001060", iade));
        Assert.Contains("Adet " + iade.Count, metin);
        Assert.DoesNotContain("NS001060", metin);
    });

    [Fact]
    public void Vade_radari_listesi_musteri_basina_bir_satir_yazar() => f.GeriAlarak(app =>
    {
        var suzgec = new Dv.RadarSuzgeci { Bas = Tr.Bugun(), Bit = Tr.TarihEkle(Tr.Bugun(), 90), Gecikmis = true };
        var gruplar = Dv.Radar(app, suzgec);
        // Liste writes the CSV; the file name is built from the filter's Bas and Bit.
        VadeRadariSayfasi.Liste(app, gruplar, true, suzgec.Bas, suzgec.Bit);

        var yol = Assert.Single(f.Acilanlar);
        Assert.Equal("vade-radari-" + suzgec.Bas + "-" + suzgec.Bit + ".csv", Path.GetFileName(yol));
        var satirlar = Csv(yol);
        // One row per customer group plus the header; the first data row starts with the first
        // group's customer title and carries its instrument count as a field.
        Assert.Equal(gruplar.Count + 1, satirlar.Length);
        Assert.StartsWith("Müşteri;Müşteri türü;Yetkili", satirlar[0]);
        var ilk = gruplar.Values.First();
        Assert.StartsWith(ilk.Musteri.Metin("unvan") + ";", satirlar[1]);
        Assert.Contains(";" + ilk.Aletler.Count + ";", satirlar[1]);

        // An empty group set writes no file: only the earlier path is recorded, and an info
        // notification is raised.
        VadeRadariSayfasi.Liste(app, new OrderedDictionary<long, Dv.RadarGrubu>(), true, suzgec.Bas, suzgec.Bit);
        Assert.Single(f.Acilanlar);
        Assert.Contains(f.Bildirimler, b => b.Tur == "bilgi");
    });

    [Fact]
    public void Muhur_defteri_ve_alet_listesi_kayitlari_satir_satir_aktarir() => f.GeriAlarak(app =>
    {
        var bas = Tr.TarihEkle(Tr.Bugun(), -400);
        DvRaporlar.MuhurDefteriAktar(app, bas, Tr.Bugun());
        var defter = Csv(f.Acilanlar[0]);
        // The seal book must hold one row for every seal in the used, scrap, cancelled or lost
        // state, plus the header, so the date range passed has to cover all such demo seals.
        Assert.Equal(app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` IN ('kullanildi', 'fire', 'iptal', 'kayip')") + 1, defter.Length);
        Assert.Contains(defter, s => s.StartsWith("NS001024;") && s.Contains("Fire"));
        Assert.Contains(defter, s => s.StartsWith("NS001001;") && s.Contains("BS30-218907"));

        var basvuru = app.Db.Satir("SELECT * FROM `muayene_basvuru` WHERE `durum` = 'randevu_verildi'")!;
        BasvuruMasasiSayfasi.AletListesi(app, basvuru.Id);
        // The application number's slashes become hyphens in the file name.
        Assert.Equal(basvuru.Metin("basvuru_no").Replace('/', '-') + "-alet-listesi.csv", Path.GetFileName(f.Acilanlar[1]));
        var liste = Csv(f.Acilanlar[1]);
        // Header plus the application's three instruments; each row ends with a fee of 120,00 and
        // the pending status, and 3 × 120 matches the 360,00 ₺ printed on the petition.
        Assert.Equal(4, liste.Length);
        Assert.StartsWith("1;Kardelen Market Zinciri A.Ş.;", liste[1]);
        Assert.Contains(";BS30-218907;", liste[1]);
        Assert.EndsWith(";120,00;Bekliyor", liste[1]);

        // An unknown application id writes no file, so the count stays at two.
        BasvuruMasasiSayfasi.AletListesi(app, 999999);
        Assert.Equal(2, f.Acilanlar.Count);
    });
}
