/*
 * Sets up the measuring-instrument service sector: brand data and login-screen texts, then
 * per-table rules registered on the Davranis object, and sample screen scenarios built from live
 * data. Davranislar only registers lambdas keyed by table name. Each lambda receives the record
 * and the Uygulama instance and runs later, when that table is listed, saved, deleted or drawn.
 * Before-save hooks return the record to be stored. Delete guards block removal by throwing Hata.
 * Several rules depend on each other across tables, such as offers linked to work orders.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace DamgaVakti;

/// <summary>DamgaVakti: yetkili ölçü aleti ekipmanları mini ERP'si. Muayene takvimi, saha ayarı, mühür zimmeti, toplu başvuru dosyası.</summary>
public sealed class DamgaVaktiSektoru : ArayuzSektoru
{
    /// <summary>
    /// In each GirisMaddeleri entry, a pipe separates a short key from the display text.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "DamgaVakti",
        AsciiAd = "DamgaVakti",
        UrunKodu = "DV",
        Sektor = "Ölçü Aleti Yetkili Servisi",
        Slogan = "Muayene vadesi, saha ayarı, mühür zimmeti ve toplu başvuru",
        Renk = "#9a3412",
        Ikon = "terazi",
        Surum = "1.0.0",
        GirisMaddeleri =
        [
            "takvim|Her aletin muayene vadesi, 12 aylık vade şeridi ve vade radarı",
            "olcu|OIML R76'ya göre hata sınırı, önerilen test noktaları ve saha formu",
            "kilit|Seri numaralı mühür zimmeti, kullanım defteri ve uyuşmazlık uyarısı",
            "sertifika|Kurum ve ilçeye göre toplu muayene başvurusu ve sonuç girişi",
            "whatsapp|Fiyatsız vade hatırlatması, toplu teklif ve dönüşüm hunisi"
        ]
    };

    public override string GirisBasligi => "Muayene vadesi, saha ayarı, mühür zimmeti ve toplu başvuru tek ekranda.";
    public override string SektorSatiri => "Terazi, kantar, akaryakıt sayacı ve taksimetre servisi";
    public override string FirmaEtiketi => "Servis";
    /// <summary>
    /// FirmaOrnegi is placeholder text for the company field and carries the same name as
    /// DemoFirmaAdi.
    /// </summary>
    public override string FirmaOrnegi => "Örn. Nilüfer Ölçü Aletleri Servis Ltd. Şti.";
    public override string DemoFirmaAdi => "Nilüfer Ölçü Aletleri Servis Ltd. Şti.";

    // ── Teknisyen erişim kuralı ─────────────────────────────────────────

    /// <summary>Teknisyen için sorguyu oturumdaki kullanıcıya daraltan koşul; diğer kullanıcılar için null.</summary>
    private static Kosul? TeknisyenKosulu(Uygulama app, string alan) =>
        !Dv.TeknisyenMi(app) ? null : new Kosul { [alan] = ":kullanici" };

    public override void Davranislar(Davranis d)
    {
        // ── Sanal alanlar ───────────────────────────────────────────────

        d.Sanal("musteri", "alet_sayisi", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `olcu_aleti` WHERE `musteri_id` = ? AND `kayit_tipi` = 'alet' AND `durum` IN ('aktif', 'arizali')", k.Id));
        // Counts four inspection states, including gecikmis and ret, so the figure covers more
        // than instruments whose due date is merely approaching.
        d.Sanal("musteri", "yaklasan_alet", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `olcu_aleti` WHERE `musteri_id` = ? AND `kayit_tipi` = 'alet' AND `muayene_durumu` IN ('yaklasan', 'gecikmis', 'tamir_sonrasi', 'ret')", k.Id));
        // Returns null rather than a number when Dv.ParaGorur is false, so the balance has no
        // value for that user.
        d.Sanal("musteri", "bakiye", (k, app) => Dv.ParaGorur(app) ? Dv.MusteriBakiye(app, k.Id) : null);

        // Teknisyen yalnız aletlerinden geçen müşterileri görür.
        d.ListeKosul("musteri", app => !Dv.TeknisyenMi(app) ? null
            : new Kosul { ["id"] = Dv.TeknisyenMusterileri(app) });
        // The detail panel for a customer comes from DvArayuz.MusteriOzeti.
        d.DetayEk("musteri", (k, app) => DvArayuz.MusteriOzeti(k, app));

        // Pasif müşteri listede soluk gösterilir.
        d.SatirRengi("musteri", (k, app) => Cevir.Bos(k["aktif"]) ? "gri" : null);

        // Uses the same filter as musteri.alet_sayisi but groups by alet_turu_id; the two counts
        // agree only while both filters stay identical.
        d.Sanal("alet_turu", "alet_sayisi", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `olcu_aleti` WHERE `alet_turu_id` = ? AND `kayit_tipi` = 'alet' AND `durum` IN ('aktif', 'arizali')", k.Id));

        // ── Ölçü aleti ──────────────────────────────────────────────────

        d.Sanal("olcu_aleti", "kalan_gun", (k, app) => Cevir.Bos(k["sonraki_muayene_tarihi"]) ? null
            : Tr.GunFarki(Tr.Bugun(), k["sonraki_muayene_tarihi"]));
        // Both save hooks pass the line items (kalemler) on to nothing; the decision logic lives
        // in Dv.AletOnce and Dv.AletSonra.
        d.KaydetOnce("olcu_aleti", (k, eski, app, kalemler) => Dv.AletOnce(k, eski, app));
        d.KaydetSonra("olcu_aleti", (k, eski, app, kalemler) => Dv.AletSonra(k, eski, app));
        // Restricts instruments through musteri_id with the same customer set used for the musteri
        // list, so a technician's customer and instrument lists stay consistent.
        d.ListeKosul("olcu_aleti", app => !Dv.TeknisyenMi(app) ? null
            : new Kosul { ["musteri_id"] = Dv.TeknisyenMusterileri(app) });
        // Runs its check before the update, so a blocked delete leaves child instruments
        // untouched.
        d.SilOnce("olcu_aleti", (k, app) =>
        {
            // Any servis_kaydi row pointing at the instrument blocks deletion.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `olcu_aleti_id` = ?", k.Id) > 0)
                throw new Hata("Servis geçmişi olan alet silinemez; durumunu \"Hurda\" ya da \"Satıldı\" yapın.");
            // Otherwise, child instruments are detached by clearing ust_alet_id, so no row keeps
            // pointing at the deleted parent.
            app.Db.Sorgu("UPDATE `olcu_aleti` SET `ust_alet_id` = NULL WHERE `ust_alet_id` = ?", k.Id);
        });
        d.DetayEk("olcu_aleti", (k, app) => DvArayuz.AletOzeti(k, app));
        // Action 0 is enabled only for real instruments (kayit_tipi 'alet') whose durum is aktif
        // or arizali.
        d.IslemKosulu("olcu_aleti", 0, (k, app) =>
            k.Metin("kayit_tipi") == "alet" && (k.Metin("durum") is "aktif" or "arizali"));
        // Maps inspection state to row colour; yaklasan and any unlisted state get no colour.
        d.SatirRengi("olcu_aleti", (k, app) => k.Metin("muayene_durumu") switch
        {
            "gecikmis" => "kirmizi",
            "tamir_sonrasi" => "mavi",
            "ret" => "sari",
            "muayene_disi" => "gri",
            _ => null
        });

        // ── Personel ve mühürler ────────────────────────────────────────

        d.Sanal("personel", "zimmetli_muhur", (k, app) => Cevir.Bos(k["kullanici_id"]) ? 0
            : app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ?", k.Tam("kullanici_id")));
        // An expired certificate shows red and takes precedence over the grey of an inactive
        // person. The check compares the text ordinally with Tr.Bugun(), which orders correctly
        // only when both values use the same fixed-width, year-first format.
        d.SatirRengi("personel", (k, app) => !Cevir.Bos(k["belge_bitis"])
                                             && string.CompareOrdinal(k.Metin("belge_bitis"), Tr.Bugun()) < 0
            ? "kirmizi" : (Cevir.Bos(k["aktif"]) ? "gri" : null));
        // Returns null when there is no validity end date, instead of a day count.
        d.Sanal("referans_ekipman", "kalan_gun", (k, app) => Cevir.Bos(k["gecerlilik_bitis"]) ? null
            : Tr.GunFarki(Tr.Bugun(), k["gecerlilik_bitis"]));
        // Red only when the equipment is in use and past its validity end. Any other durum is
        // grey, even if it has expired.
        d.SatirRengi("referans_ekipman", (k, app) => k.Metin("durum") == "kullanimda"
                                                     && !Cevir.Bos(k["gecerlilik_bitis"])
                                                     && string.CompareOrdinal(k.Metin("gecerlilik_bitis"), Tr.Bugun()) < 0
            ? "kirmizi" : (k.Metin("durum") != "kullanimda" ? "gri" : null));
        // Seal validation on save is delegated to Dv.MuhurOnce.
        d.KaydetOnce("muhur", (m, eski, app, kalemler) => Dv.MuhurOnce(m, eski, app));
        // TeknisyenKosulu binds the zimmetli field to the ":kullanici" token for technicians and
        // returns null for everyone else.
        d.ListeKosul("muhur", app => TeknisyenKosulu(app, "zimmetli"));
        // Only seals in durum kullanildi are protected; fire, iptal and kayip seals can still be
        // deleted.
        d.SilOnce("muhur", (m, app) =>
        {
            if (m.Metin("durum") == "kullanildi")
                throw new Hata("Kullanılmış mühür silinemez; mühür kullanım defterinde kalmalıdır.");
        });
        // Lost, scrapped or cancelled seals show red; used ones are greyed; seals still in custody
        // have no colour.
        d.SatirRengi("muhur", (k, app) => k.Metin("durum") is "fire" or "iptal" or "kayip"
            ? "kirmizi" : (k.Metin("durum") == "kullanildi" ? "gri" : null));

        // ── Ürün/hizmet ve teklif ───────────────────────────────────────

        d.KaydetOnce("urun_hizmet", (u, eski, app, kalemler) =>
        {
            // A fee item (tur 'harc') always gets a VAT rate of 0, overriding whatever was
            // entered; the same record is returned.
            if (u.Metin("tur") == "harc") u["kdv_orani"] = 0;
            return u;
        });
        d.KaydetOnce("teklif", (t, eski, app, kalemler) => Dv.TeklifOnce(t, eski, app, kalemler));
        d.KaydetSonra("teklif", (t, eski, app, kalemler) => Dv.TeklifSonra(t, eski, app));
        // An offer becomes undeletable once is_emri_id is set. The is_emri delete guard clears
        // that link again.
        d.SilOnce("teklif", (t, app) =>
        {
            if (!Cevir.Bos(t["is_emri_id"]))
                throw new Hata("İş emrine dönüşmüş teklif silinemez.");
        });
        // The offer action is available only while durum is taslak or gonderildi.
        d.IslemKosulu("teklif", 0, (k, app) => k.Metin("durum") is "taslak" or "gonderildi");
        // A sent offer past its gecerlilik_tarihi shows yellow; a rejected one is grey.
        d.SatirRengi("teklif", (k, app) => k.Metin("durum") == "gonderildi"
                                           && !Cevir.Bos(k["gecerlilik_tarihi"])
                                           && string.CompareOrdinal(k.Metin("gecerlilik_tarihi"), Tr.Bugun()) < 0
            ? "sari" : (k.Metin("durum") == "red" ? "gri" : null));

        // ── İş emri / servis sahası ─────────────────────────────────────

        d.Sanal("is_emri", "kalan_is_gunu", (k, app) => !Cevir.Bos(k["azami_bitis"]) && k.Metin("durum") is "acik" or "planlandi" or "sahada"
            ? Dv.IsGunuSay(Tr.Bugun(), k.Metin("azami_bitis")) : null);
        d.KaydetOnce("is_emri", (k, eski, app, kalemler) => Dv.IsEmriOnce(k, eski, app, kalemler));
        // Technicians see only work orders whose atanan field matches them.
        d.ListeKosul("is_emri", app => TeknisyenKosulu(app, "atanan"));
        // Both blocking checks run before the update, so a refused delete leaves offers still
        // linked.
        d.SilOnce("is_emri", (k, app) =>
        {
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `is_emri_id` = ?", k.Id) > 0)
                throw new Hata("Servis kaydı bağlı iş emri silinemez; durumunu \"İptal\" yapın.");
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `is_emri_id` = ?", k.Id) > 0)
                throw new Hata("Tahsilat bağlı iş emri silinemez.");
            // Unlinks offers from the deleted work order, which also makes those offers deletable
            // again.
            app.Db.Sorgu("UPDATE `teklif` SET `is_emri_id` = NULL WHERE `is_emri_id` = ?", k.Id);
        });
        d.DetayEk("is_emri", (k, app) => DvArayuz.IsEmriSaha(k, app));
        // Same three open states as the kalan_is_gunu field and the urgent-row rule.
        d.IslemKosulu("is_emri", 0, (k, app) => k.Metin("durum") is "acik" or "planlandi" or "sahada");
        // Precedence: urgent and still open is red, then iptal is grey, then fatura_durumu
        // taslak_hazir is yellow.
        d.SatirRengi("is_emri", (k, app) => k.Metin("oncelik") == "acil"
                                            && k.Metin("durum") is "acik" or "planlandi" or "sahada"
            ? "kirmizi" : (k.Metin("durum") == "iptal" ? "gri"
                : (k.Metin("fatura_durumu") == "taslak_hazir" ? "sari" : null)));

        d.KaydetOnce("servis_kaydi", (k, eski, app, kalemler) => Dv.ServisOnce(k, eski, app, kalemler));
        d.KaydetSonra("servis_kaydi", (k, eski, app, kalemler) => Dv.ServisSonra(k, eski, app));
        // Deletion rules for service records live entirely in Dv.ServisSilOnce.
        d.SilOnce("servis_kaydi", (k, app) => Dv.ServisSilOnce(k, app));
        d.ListeKosul("servis_kaydi", app => TeknisyenKosulu(app, "teknisyen"));
        d.DetayEk("servis_kaydi", (k, app) => DvArayuz.ServisDegerlendirme(k, app));
        // A failed result (uygun_degil) shows red and outranks the yellow for a seal mismatch.
        d.SatirRengi("servis_kaydi", (k, app) => k.Metin("genel_sonuc") == "uygun_degil"
                ? "kirmizi"
                : (Cevir.Bos(k["muhur_uyusmazligi"]) ? null : "sari"));

        // ── Muayene başvurusu ───────────────────────────────────────────

        d.Sanal("muayene_basvuru", "kalem_sayisi", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `basvuru_kalem` WHERE `muayene_basvuru_id` = ?", k.Id));
        // Builds "uygun / ret" from two separate counts; for example, 7 passing and 2 rejected
        // lines give "7 / 2". Lines with any other result appear in neither number, and the
        // invariant culture keeps the digits free of grouping separators.
        d.Sanal("muayene_basvuru", "sonuc_ozeti", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `basvuru_kalem` WHERE `muayene_basvuru_id` = ? AND `sonuc` = 'uygun'", k.Id).ToString(CultureInfo.InvariantCulture) + " / "
            + app.Db.DegerTam("SELECT COUNT(*) FROM `basvuru_kalem` WHERE `muayene_basvuru_id` = ? AND `sonuc` = 'ret'", k.Id).ToString(CultureInfo.InvariantCulture));
        d.KaydetOnce("muayene_basvuru", (k, eski, app, kalemler) => Dv.BasvuruOnce(k, eski, app, kalemler));
        d.KaydetSonra("muayene_basvuru", (k, eski, app, kalemler) => Dv.BasvuruSonra(k, eski, app));
        // Only durum sonuclar_islendi blocks deletion; earlier states can be removed.
        d.SilOnce("muayene_basvuru", (k, app) =>
        {
            if (k.Metin("durum") == "sonuclar_islendi")
                throw new Hata("Sonuçları işlenmiş başvuru silinemez; aletlerin damga ve vade bilgisi bu kayda dayanır.");
        });
        // The action stays available while durum is in Dv.AcikBasvuru.
        d.IslemKosulu("muayene_basvuru", 0, (k, app) => Dv.AcikBasvuru.Contains(k.Metin("durum")));

        // ── Hatırlatma, tahsilat, pano ──────────────────────────────────

        d.KaydetOnce("hatirlatma", (h, eski, app, kalemler) => Dv.IletiKontrol(h, eski, app));
        // When a work order is chosen, an empty customer is filled from it and a different
        // customer is rejected. If the work order is not found, neither happens.
        d.KaydetOnce("tahsilat", (t, eski, app, kalemler) =>
        {
            if (!Cevir.Bos(t["is_emri_id"]))
            {
                Kayit? emri = app.Bul("is_emri", t.Tam("is_emri_id"));
                if (emri != null && Cevir.Bos(t["musteri_id"]))
                    t["musteri_id"] = emri["musteri_id"];
                else if (emri != null && emri.Tam("musteri_id") != t.Tam("musteri_id"))
                    throw new Hata("Seçilen iş emri bu müşteriye ait değil.");
            }
            // For technicians, tahsil_eden is always overwritten with their own id, whatever was
            // entered.
            if (Dv.TeknisyenMi(app))
                t["tahsil_eden"] = Dv.KullaniciId(app);
            return t;
        });
        // Technicians list only the payments they collected themselves.
        d.ListeKosul("tahsilat", app => TeknisyenKosulu(app, "tahsil_eden"));
        // Dashboard slots 6 and 7 are filled by DvArayuz.Serit and DvArayuz.Kaynak.
        d.PanoOzel(6, app => DvArayuz.Serit(app));
        d.PanoOzel(7, app => DvArayuz.Kaynak(app));

        // ── Raporlar / sayfalar / belgeler ──────────────────────────────

        d.Rapor("donusum", DvRaporlar.Donusum);
        d.Rapor("muhur-defteri", DvRaporlar.MuhurDefteri);
        d.Rapor("ret-analizi", DvRaporlar.RetAnalizi);
        // The petition document is refused for applications in durum iptal.
        d.BelgeKosulu("basvuru-dilekcesi", (k, app) => k.Metin("durum") != "iptal");
        d.BelgeYaz("ayar-raporu", DvBelgeler.AyarRaporu);
        d.BelgeYaz("basvuru-dilekcesi", DvBelgeler.BasvuruDilekcesi);
        d.BelgeYaz("makbuz", DvBelgeler.Makbuz);
        // Each page name is tied to its drawing method; the scenarios below open these pages
        // through "s:" routes.
        d.Sayfa("vade-radari", VadeRadariSayfasi.Ciz);
        d.Sayfa("saha-formu", SahaFormuSayfasi.Ciz);
        d.Sayfa("basvuru-masasi", BasvuruMasasiSayfasi.Ciz);
        d.Sayfa("muhur-zimmet", MuhurZimmetSayfasi.Ciz);

        // Demo data loading is registered, and DvTestler.Kaydet receives the same Davranis object.
        d.Demo(DvDemo.Yukle);
        DvTestler.Kaydet(d);
    }

    /// <summary>Ekran testinin gezdiği sayfa senaryoları; her biri ilgili ekranı örnek bir kayıtla açar.</summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Saha formu: vadesi en yakın, muayenesi yaklaşan aktif alet.
        Kayit? alet = app.Listele("olcu_aleti",
            new Kosul { ["kayit_tipi"] = "alet", ["durum"] = "aktif", ["muayene_durumu"] = "yaklasan" },
            "sonraki_muayene_tarihi ASC", 1).FirstOrDefault();
        // Each data-driven scenario is yielded only when a matching record exists, so on an empty
        // database these are skipped.
        if (alet != null)
            yield return new EkranSenaryosu("sayfa-saha-formu-alet", "s:saha-formu", new { alet = alet.Id });

        // Saha formu: sahada olan iş emri.
        Kayit? emri = app.Listele("is_emri", new Kosul { ["durum"] = "sahada" }, "planlanan_tarih ASC", 1).FirstOrDefault();
        // Picks the sahada work order with the earliest planlanan_tarih.
        if (emri != null)
            yield return new EkranSenaryosu("sayfa-saha-formu-is-emri", "s:saha-formu", new { v = "is_emri", id = emri.Id });

        // Başvuru masası: randevusu verilmiş dosyanın sonuç girişi.
        Kayit? basvuru = app.Listele("muayene_basvuru", new Kosul { ["durum"] = "randevu_verildi" }, "randevu_tarihi ASC", 1).FirstOrDefault();
        // Opens the sonuc tab for the randevu_verildi application with the earliest
        // randevu_tarihi.
        if (basvuru != null)
            yield return new EkranSenaryosu("sayfa-basvuru-masasi-sonuc", "s:basvuru-masasi", new { sekme = "sonuc", basvuru = basvuru.Id });

        // Vade radarı: gönderilmiş son teklif.
        Kayit? teklif = app.Listele("teklif", new Kosul { ["durum"] = "gonderildi" }, "tarih DESC", 1).FirstOrDefault();
        // Uses the most recent gonderildi offer by tarih.
        if (teklif != null)
            yield return new EkranSenaryosu("sayfa-vade-radari-teklif", "s:vade-radari", new { v = "teklif", id = teklif.Id });

        // Vade radarı: vadesi yaklaşan ya da geçmiş aleti en çok olan müşteri.
        long oncelikli = app.Db.DegerTam(
            "SELECT `musteri_id` FROM `olcu_aleti` WHERE `kayit_tipi` = 'alet' AND `muayene_durumu` IN ('yaklasan', 'gecikmis') "
            + "GROUP BY `musteri_id` ORDER BY COUNT(*) DESC LIMIT 1");
        // A result of 0 is treated as "no such customer" and the scenario is skipped.
        if (oncelikli != 0)
            yield return new EkranSenaryosu("sayfa-vade-radari-musteri", "s:vade-radari", new { v = "musteri", id = oncelikli });

        // Mühür zimmet: tutanak ekranı; en çok mührü zimmetli görevliyle açılır.
        long tutanakGorevlisi = app.Db.DegerTam(
            "SELECT `zimmetli` FROM `muhur` WHERE `durum` = 'zimmette' GROUP BY `zimmetli` ORDER BY COUNT(*) DESC LIMIT 1");
        // Yielded unconditionally, even when tutanakGorevlisi is 0. The prefix and the bas/bit
        // strings are fixed; read as numbers, the range covers 25 seals.
        yield return new EkranSenaryosu("sayfa-muhur-zimmet-tutanak", "s:muhur-zimmet", new
        {
            son = "zimmet", kisi = tutanakGorevlisi, onek = "NS", bas = "001001", bit = "001025"
        });
    }
}
