/*
 * Tests of the page functions of the application desk, the due-date radar and the field form,
 * called directly on the demo data. Results are checked through database queries and through what
 * the fixture records: the targets handed to Ileti.Acici in f.Acilanlar and the notifications in
 * f.Bildirimler. Each body runs in GeriAlarak, so applications, reminders and service records it
 * creates are rolled back before the next test.
 */
namespace DamgaVakti.Tests;

/// <summary>The WPF-free page functions, on the demo data.</summary>
[Collection("program")]
public sealed class SayfaTestleri(ProgramFixture f)
{
    /// <summary>
    /// The id of the instrument with the given serial number.
    /// </summary>
    private static long Alet(Uygulama app, string seri) => app.Db.DegerTam("SELECT `id` FROM `olcu_aleti` WHERE `seri_no` = ?", seri);

    [Fact]
    public void Havuz_acik_basvurudakileri_disarida_tutar_ve_grup_basina_basvuru_acilir() => f.GeriAlarak(app =>
    {
        // The pool groups instruments under string keys whose first '|'-separated part is the
        // inspection body. The `hazir` value comes out of Havuz and is passed on to
        // BasvuruOlustur.
        var gruplar = BasvuruMasasiSayfasi.Havuz(app, out var hazir);
        // The instruments already in an application whose status is one of Dv.AcikBasvuru; the
        // four placeholders must match that array's length.
        var acikta = app.Db.KolonTam("SELECT k.`olcu_aleti_id` FROM `basvuru_kalem` k JOIN `muayene_basvuru` b ON b.`id` = k.`muayene_basvuru_id` WHERE b.`durum` IN (?, ?, ?, ?)", Dv.AcikBasvuru);
        var havuzda = gruplar.Values.SelectMany(g => g).Select(a => a.Id).ToList();
        Assert.NotEmpty(havuzda);
        Assert.Empty(havuzda.Intersect(acikta));
        Assert.Contains(Alet(app, "TCS30-77810"), havuzda);
        Assert.Contains(Alet(app, "SK7-448171"), havuzda);
        // This instrument is on the application that has an appointment, so it is kept out of the
        // pool.
        Assert.DoesNotContain(Alet(app, "BS30-218907"), havuzda);

        var secili = havuzda.ToHashSet();
        // Selecting every pooled instrument opens one application per group, returned in the
        // groups' key order, which the Zip below relies on.
        var olusan = BasvuruMasasiSayfasi.BasvuruOlustur(app, gruplar, hazir, secili);

        Assert.Equal(gruplar.Count, olusan.Count);
        foreach (var (anahtar, id) in gruplar.Keys.Zip(olusan))
        {
            var basvuru = app.Bul("muayene_basvuru", id)!;
            Assert.Equal(anahtar.Split('|')[0], basvuru["muayene_kurumu"]);
            Assert.Equal("hazirlaniyor", basvuru["durum"]);
            Assert.Equal(gruplar[anahtar].Count, app.Kalemler("muayene_basvuru", id).Count);
            // The application's harc_toplam equals the sum of its lines' fees.
            Assert.Equal(app.Kalemler("muayene_basvuru", id).Sum(k => k.Ondalik("harc")), basvuru.Ondalik("harc_toplam"));
        }
        // After creation every instrument sits in an open application, so the pool is empty; an
        // empty selection creates nothing.
        Assert.Empty(BasvuruMasasiSayfasi.Havuz(app, out _));
        Assert.Empty(BasvuruMasasiSayfasi.BasvuruOlustur(app, gruplar, hazir, new HashSet<long>()));
    });

    [Fact]
    public void Sonuclari_isle_uygunda_vadeyi_yeniler_retde_is_emri_acar_bekleyen_kalirsa_basvuru_acik_kalir() => f.GeriAlarak(app =>
    {
        long basvuru = app.Db.DegerTam("SELECT `id` FROM `muayene_basvuru` WHERE `durum` = 'randevu_verildi'");
        var kalemler = app.Kalemler("muayene_basvuru", basvuru);
        Assert.Equal(3, kalemler.Count);
        var bugun = Tr.Bugun();

        // Results are given for two of the three lines; the third is left out and stays pending.
        var mesaj = BasvuruMasasiSayfasi.SonuclariIsle(app, basvuru, bugun, new Dictionary<long, BasvuruMasasiSayfasi.SonucGirdisi>
        {
            [kalemler[0].Id] = new("uygun", "", "D-1", null),
            [kalemler[1].Id] = new("ret", null, null, "Sıfır kayması"),
        });

        Assert.Equal("Sonuçlar işlendi: 1 uygun (vadeleri yenilendi), 1 ret (tamir iş emri taslakları açıldı), 1 bekliyor.", mesaj);
        // With one line still pending the application moves to muayene_yapildi, not to the final
        // state.
        Assert.Equal("muayene_yapildi", app.Bul("muayene_basvuru", basvuru)!["durum"]);
        var uygun = app.Bul("olcu_aleti", kalemler[0].Tam("olcu_aleti_id"))!;
        Assert.Equal(bugun, uygun["son_muayene_tarihi"]);
        // A passing instrument gets the result date as its last inspection, the date's first four
        // characters as its stamp year, and a valid inspection state.
        Assert.Equal(bugun[..4], uygun["son_damga_yili"]);
        Assert.Equal("gecerli", uygun["muayene_durumu"]);
        var retKalemi = app.Kalemler("muayene_basvuru", basvuru)[1];
        // A rejected line gets a repair work order linked through ret_is_emri_id, and its
        // instrument is marked arizali.
        Assert.Equal("ret_sonrasi_tamir", app.Bul("is_emri", retKalemi.Tam("ret_is_emri_id"))!["tur"]);
        Assert.Equal("arizali", app.Bul("olcu_aleti", retKalemi.Tam("olcu_aleti_id"))!["durum"]);

        // Once the last pending line is given, the application moves to sonuclar_islendi. An
        // unknown application id throws Hata.
        BasvuruMasasiSayfasi.SonuclariIsle(app, basvuru, bugun, new Dictionary<long, BasvuruMasasiSayfasi.SonucGirdisi>
        {
            [kalemler[2].Id] = new("uygun", null, null, null),
        });
        Assert.Equal("sonuclar_islendi", app.Bul("muayene_basvuru", basvuru)!["durum"]);
        Assert.Throws<Hata>(() => BasvuruMasasiSayfasi.SonuclariIsle(app, 999999, bugun, new Dictionary<long, BasvuruMasasiSayfasi.SonucGirdisi>()));
    });

    [Fact]
    public void Whatsapp_hatirlatmasi_iletisim_kaydi_yazar_ve_baglantiyi_acar() => f.GeriAlarak(app =>
    {
        var suzgec = new Dv.RadarSuzgeci { Bas = Tr.Bugun(), Bit = Tr.TarihEkle(Tr.Bugun(), 90), Gecikmis = true };
        // The first customer group of the radar over the filter's window, with overdue instruments
        // included.
        var (mid, grup) = Dv.Radar(app, suzgec).First();
        long once = app.Db.DegerTam("SELECT COUNT(*) FROM `hatirlatma` WHERE `musteri_id` = ?", mid);

        Assert.True(VadeRadariSayfasi.WaHatirlat(app, suzgec, mid));

        var h = app.Db.Satir("SELECT * FROM `hatirlatma` WHERE `musteri_id` = ? ORDER BY `id` DESC LIMIT 1", mid)!;
        Assert.Equal(once + 1, app.Db.DegerTam("SELECT COUNT(*) FROM `hatirlatma` WHERE `musteri_id` = ?", mid));
        // The reminder's type follows the group's first instrument's next inspection date;
        // follow-up is set seven days ahead and a send time is recorded.
        Assert.Equal(Dv.HatirlatmaTuru(grup.Aletler[0].Metin("sonraki_muayene_tarihi")), h["tur"]);
        Assert.Equal("bilgilendirme", h["ileti_niteligi"]);
        Assert.Equal(Tr.TarihEkle(Tr.Bugun(), 7), h["takip_tarihi"]);
        Assert.False(Cevir.Bos(h["gonderim_zamani"]));
        // Exactly one link is opened, carrying the 90 country code.
        Assert.StartsWith("https://wa.me/90", Assert.Single(f.Acilanlar));

        // A customer outside the filter, and one without any number, are refused before anything is written.
        Assert.False(VadeRadariSayfasi.WaHatirlat(app, suzgec, 999999));
        // With both WhatsApp and phone cleared, the call returns false and writes no reminder, and
        // an error notification about the missing number is raised.
        app.Kaydet("musteri", new Kayit { ["whatsapp"] = null, ["telefon"] = null }, mid);
        Assert.False(VadeRadariSayfasi.WaHatirlat(app, suzgec, mid));
        Assert.Equal(once + 1, app.Db.DegerTam("SELECT COUNT(*) FROM `hatirlatma` WHERE `musteri_id` = ?", mid));
        Assert.Contains(f.Bildirimler, b => b.Tur == "hata" && b.Mesaj.Contains("numarası yok"));
    });

    [Fact]
    public void Teklif_whatsapp_taslagi_gonderildi_yapar_ret_eden_musteride_hicbir_sey_yazmaz() => f.GeriAlarak(app =>
    {
        // The first two draft offers by id: one to send, one whose customer is made to refuse
        // commercial messages.
        var taslaklar = app.Listele("teklif", new Kosul { ["durum"] = "taslak" }, "id ASC");
        long tid = taslaklar[0].Id, reddeden = taslaklar[1].Id;

        // Sending a draft marks it sent over WhatsApp and writes a teklif_takip reminder due three
        // days later. The single opened link contains the URI-escaped offer number.
        Assert.True(VadeRadariSayfasi.TeklifWhatsApp(app, tid));
        var t = app.Bul("teklif", tid)!;
        Assert.Equal("gonderildi", t["durum"]);
        Assert.Equal("whatsapp", t["gonderim_kanali"]);
        var h = app.Db.Satir("SELECT * FROM `hatirlatma` WHERE `teklif_id` = ?", tid)!;
        Assert.Equal("teklif_takip", h["tur"]);
        Assert.Equal(Tr.TarihEkle(Tr.Bugun(), 3), h["takip_tarihi"]);
        Assert.Contains(Uri.EscapeDataString(t.Metin("teklif_no")), Assert.Single(f.Acilanlar));

        // With ticari_ileti_ret set on the customer, the call returns false before any write. The
        // offer stays a draft, no reminder row exists, and an error notification is raised;
        // baglantiAc: false is passed for this call.
        app.Kaydet("musteri", new Kayit { ["ticari_ileti_ret"] = 1 }, taslaklar[1].Tam("musteri_id"));
        Assert.False(VadeRadariSayfasi.TeklifWhatsApp(app, reddeden, baglantiAc: false));
        Assert.Equal("taslak", app.Bul("teklif", reddeden)!["durum"]);
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `hatirlatma` WHERE `teklif_id` = ?", reddeden));
        Assert.Contains(f.Bildirimler, b => b.Tur == "hata" && b.Mesaj.Contains("reddetmiş"));
    });

    [Fact]
    public void Servis_kaydi_ac_test_noktalariyla_acar_is_emrini_sahaya_alir_teknisyeni_musterisiyle_sinirlar() => f.GeriAlarak(app =>
    {
        long aletId = Alet(app, "BS15-41077");
        // A planned work order of the instrument's customer and the technician assigned to it.
        var isEmri = app.Db.Satir("SELECT * FROM `is_emri` WHERE `musteri_id` = ? AND `durum` = 'planlandi'", app.Bul("olcu_aleti", aletId)!.Tam("musteri_id"))!;
        long teknisyen = isEmri.Tam("atanan");

        // Opening a service record with multiplier "ilk" ties it to the work order.
        long? sid = SahaFormuSayfasi.ServisKaydiAc(app, aletId, isEmri.Id, "ilk", teknisyen, false, false, null);

        var servis = app.Bul("servis_kaydi", sid!.Value)!;
        Assert.Equal("ilk", servis["mpe_carpani"]);
        Assert.Equal(isEmri.Id, servis["is_emri_id"]);
        // One line is created per test point that Dv.TestNoktalari returns for the same
        // instrument, type and multiplier, and the work order moves to sahada.
        Assert.Equal(Dv.TestNoktalari(app, app.Bul("olcu_aleti", aletId)!, app.Bul("alet_turu", app.Bul("olcu_aleti", aletId)!.Tam("alet_turu_id")), "ilk").Count,
            app.Kalemler("servis_kaydi", sid.Value).Count);
        Assert.Equal("sahada", app.Bul("is_emri", isEmri.Id)!["durum"]);

        // A technician cannot open a record for a customer outside his work orders.
        app.Kimlik.OturumAc(teknisyen);
        long baskasininki = Alet(app, "BS30-218841");
        Assert.Null(SahaFormuSayfasi.ServisKaydiAc(app, baskasininki, 0, "kullanim", teknisyen, false, true, null));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `olcu_aleti_id` = ?", baskasininki));
    });
}
