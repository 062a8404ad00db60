/*
 * Builds the field form page as a WPF element tree from the parameters held in SayfaBaglami. Ciz
 * reads v, id, alet, is_emri and q. It adds a search results card when q is non-empty, then shows
 * one of three views: the instrument section when an instrument id resolves, the work-order
 * section when a work-order id resolves, or otherwise the list of open work orders. All navigation
 * rewrites b.Parametreler and calls b.Yenile, so each click re-runs Ciz with the new parameters.
 * Technician sessions are limited to the customers in Dv.TeknisyenMusterileri, and for work orders
 * also to their own assignments. ServisKaydiAc saves a draft service record with its test points,
 * and Gec changes a work order's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using static DamgaVakti.DvArayuz;

namespace DamgaVakti;

/// <summary>
/// Sahada kullanılan birleşik arayüz: alet arama, önerilen test noktaları, servis kaydı açma
/// ve iş emri üzerinden müşterinin aletleri.
/// Parametreler: v, id, alet, is_emri, q, carpan.
/// </summary>
public static class SahaFormuSayfasi
{
    /// <summary>
    /// Used so that ids written into SecimOgesi values do not depend on the current culture and can
    /// be read back with Cevir.Tam.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns 0 when the parameter is missing or not numeric, and callers treat 0 as "not given".
    /// For example, id=abc yields 0 and the matching section is skipped.
    /// </summary>
    private static long SayiParam(SayfaBaglami b, string ad)
    {
        var deger = Dv.Metin(b.Al(ad));
        return Cevir.SayisalMi(deger) ? Cevir.Tam(deger) : 0L;
    }

    /// <summary>Sayfa gövdesi.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var v = Dv.Metin(b.Al("v"));
        var nesneId = SayiParam(b, "id");
        // When v names a record type, the generic id parameter is that record's id and the
        // dedicated parameter is ignored. For example, v=olcu_aleti&id=5 gives aletId 5 whatever
        // the alet parameter holds.
        var aletId = v == "olcu_aleti" ? nesneId : SayiParam(b, "alet");
        var isEmriId = v == "is_emri" ? nesneId : SayiParam(b, "is_emri");
        // A session without a user id works with uid 0 from here on.
        var uid = Dv.KullaniciId(app) ?? 0;
        var teknisyenMi = Dv.TeknisyenMi(app);
        var q = Dv.Metin(b.Al("q"));

        var arama = Metin(null, q, "Seri no, plaka, alet no ya da mühür no");
        arama.Width = 340;
        // Enter runs the same search as the button and carries the current work order along, so a
        // search started from a work order stays in that visit.
        arama.Kutu.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Ara(arama.Deger, isEmriId);
        };
        var girisKart = Kart(
            Yatay(10, arama, Buton("Aleti bul", "ikincil", "ara", () => Ara(arama.Deger, isEmriId))));
        var govde = Dikey(16, girisKart);

        // Non-technicians may see any customer. For technicians, the customer list is fetched
        // again on every call of this function.
        bool MusteriIzinli(long mid) => !teknisyenMi || Dv.TeknisyenMusterileri(app).Contains(mid);
        void BaglamAyarla(object? parametreler)
        {
            // The whole parameter set is replaced, not merged, so any key missing from the new
            // object (q, carpan, v) is dropped.
            b.Parametreler.Clear();
            // Empty values and "0" are skipped, so is_emri = 0 leaves no parameter and SayiParam
            // reads 0 again on the next render.
            foreach (var (ad, deger) in Gezgin.MetinSozlugu(parametreler) ??
                                        new Dictionary<string, string>())
                if (!string.IsNullOrEmpty(deger) && deger != "0") b.Parametreler[ad] = deger;
            b.Yenile();
        }

        // A null or blank search becomes an empty q, which BaglamAyarla drops, so the search card
        // disappears.
        void Ara(string? deger, long isemri)
            => BaglamAyarla(new { q = deger?.Trim() ?? string.Empty, is_emri = isemri });

        // Arama sonucu: alet eşleşmesi olmadan servis kaydı açılmaz — önce eşleşen ya da yeni kart.
        if (q.Length > 0)
        {
            // Only the serial-number condition uses the value from Dv.SeriNorm; the other three
            // conditions match against the raw q.
            var ns = Dv.SeriNorm(q);
            // Keyed by record id, so an instrument matched by several conditions appears once, at
            // the place of its first match. Each query returns at most 20 rows, so the list holds
            // at most 80.
            var bulunan = new OrderedDictionary<long, Kayit>();
            foreach (var kosul in new Kosul[]
                     {
                         new() { ["seri_no_norm ara"] = ns },
                         new() { ["alet_no ara"] = q },
                         new() { ["plaka ara"] = q },
                         new() { ["mevcut_muhur_no ara"] = q },
                     })
            {
                // Set on every condition inside the loop, so each of the four queries is limited
                // to instrument records and, for technicians, to their customers.
                kosul["kayit_tipi"] = "alet";
                if (teknisyenMi) kosul["musteri_id"] = Dv.TeknisyenMusterileri(app);
                foreach (var kayit in app.Listele("olcu_aleti", kosul, "alet_no ASC", 20))
                    bulunan[kayit.Id] = kayit;
            }
            // Kept as a list so the table's row index i maps back to an instrument in the click
            // handler. It must stay in the same order as satirlar.
            var liste = bulunan.Values.ToList();
            var satirlar = liste.Select(a => (object?[])
            [
                Kalin(a.Metin("alet_no")), app.GorunumAdi("musteri", a.Tam("musteri_id")),
                app.GorunumAdi("alet_turu", a.Tam("alet_turu_id")),
                (a.Metin("marka") + " " + a.Metin("model")).Trim(),
                a.Metin("seri_no"), a.Metin("plaka"),
                MuayeneRozeti(a.Metin("muayene_durumu")),
            ]).ToList();
            // Shown only with write permission on olcu_aleti. The search text is passed as
            // musteri_q, and the page refreshes only when YeniKayit returns a record.
            var yeniAlet = app.Kimlik.Izin("olcu_aleti", "yaz")
                ? Buton("Yeni alet kartı", "hayalet", "ekle",
                    () => { if (Gezgin.YeniKayit("olcu_aleti", new { musteri_q = q }) is not null) b.Yenile(); })
                : null;
            // Clicking a row opens the instrument view while keeping the work order; q is dropped,
            // so the search card goes away.
            govde.Children.Add(Kart(
                Tablo(["Alet", "Müşteri", "Tür", "Marka / model", "Seri no", "Plaka", "Durum"], satirlar,
                    null, i => BaglamAyarla(new { alet = liste[i].Id, is_emri = isEmriId }),
                    "Eşleşen alet yok. Kayıtlı değilse yeni alet kartı açın."),
                "Arama sonucu", yeniAlet));
        }

        // The instrument view wins when both ids are present, which happens after a row click from
        // the work-order view. The work order id is passed on so it is preselected in the form.
        if (aletId != 0)
        {
            var alet = app.Bul("olcu_aleti", aletId);
            // A missing instrument and a disallowed customer give the same message, so the page
            // does not reveal which case applies.
            if (alet is null || !MusteriIzinli(alet.Tam("musteri_id")))
            {
                govde.Children.Add(Kart(Bos("Alet bulunamadı ya da size atanmış bir iş emrinin müşterisine ait değil.", "terazi")));
                return govde;
            }
            return AletBolumu(app, b, govde, alet, isEmriId, uid, teknisyenMi, BaglamAyarla);
        }

        if (isEmriId != 0)
        {
            var ie = app.Bul("is_emri", isEmriId);
            // Besides the customer check, a technician must be the assignee (atanan equal to uid).
            if (ie is null || !MusteriIzinli(ie.Tam("musteri_id"))
                || (teknisyenMi && ie.Tam("atanan") != uid))
            {
                govde.Children.Add(Kart(Bos("İş emri bulunamadı ya da size atanmamış.", "alet")));
                return govde;
            }
            return IsEmriBolumu(app, b, govde, ie, MusteriIzinli, BaglamAyarla);
        }

        // Açık işler listesi.
        var isKosulu = new Kosul { ["durum"] = new[] { "acik", "planlandi", "sahada" } };
        // Technicians see only their own assignments. The list is capped at 30 rows, ordered by
        // planned date and then by id.
        if (teknisyenMi) isKosulu["atanan"] = uid;
        var isler = app.Listele("is_emri", isKosulu, "planlanan_tarih ASC, id ASC", 30);
        var isSatirlari = isler.Select(ie =>
        {
            var plan = ie.Metin("planlanan_tarih");
            // An empty plan is never overdue; otherwise the row is overdue when the plan string
            // sorts ordinally before Tr.Bugun().
            var gecikti = plan.Length > 0 && string.CompareOrdinal(plan, Tr.Bugun()) < 0;
            var planHucre = Yazi(plan.Length > 0 ? Tr.TarihBicim(plan) : "planlanmadı", false, 13, false, false);
            // Set as a resource reference so the colour follows later changes to the theme
            // resources.
            if (gecikti) planHucre.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            return (object?[])
            [
                ie.Metin("oncelik") == "acil"
                    ? Yatay(6, Kalin(ie.Metin("is_emri_no")), Rozet("Acil", "kirmizi")) : Kalin(ie.Metin("is_emri_no")),
                app.GorunumAdi("musteri", ie.Tam("musteri_id")),
                SecimRozeti(app, "is_emri", "tur", ie["tur"]), planHucre,
                Cevir.Bos(ie["atanan"]) ? "—" : app.KullaniciAdi(ie.Tam("atanan")),
                SecimRozeti(app, "is_emri", "durum", ie["durum"]),
            ];
        }).ToList();
        govde.Children.Add(Kart(
            Tablo([new TabloSutunu("İş emri"), new TabloSutunu("Müşteri", false, "2*"), "İş", new TabloSutunu("Plan"),
                   "Teknisyen", "Durum"], isSatirlari,
                null, i => BaglamAyarla(new { v = "is_emri", id = isler[i].Id }),
                "Açık iş emri yok."),
            teknisyenMi ? "Bana atanan açık iş emirleri" : "Açık iş emirleri"));
        return govde;
    }

    // ---------- alet ----------

    private static object AletBolumu(Uygulama app, SayfaBaglami b, Yigin govde, Kayit alet, long isEmriId,
        long uid, bool teknisyenMi, Action<object?> git)
    {
        // This lookup may return null; the code below reads it with ?., and uses ! only inside
        // branches reachable when hata_yontemi was found.
        var aletTuru = app.Bul("alet_turu", alet.Tam("alet_turu_id"));
        // Any value other than "ilk", including a missing one, falls back to "kullanim".
        var carpan = Dv.Metin(b.Al("carpan")) == "ilk" ? "ilk" : "kullanim";
        var birim = app.Goster("olcu_aleti", "birim", alet["birim"]);
        var aletId = alet.Id;

        // The e value and the class parts are appended only when set. The class text comes from
        // Dv.Sinif and is empty for an unknown code.
        var ozet = "Max " + Tr.SayiKisa(alet["max_kapasite"]) + " " + birim
            + (!Cevir.Bos(alet["e_degeri"]) ? " · e = " + Tr.SayiKisa(alet["e_degeri"]) + " " + birim : string.Empty)
            + (!Cevir.Bos(alet["dogruluk_sinifi"]) ? " · Sınıf " + Dv.Sinif.GetValueOrDefault(alet.Metin("dogruluk_sinifi"), string.Empty) : string.Empty);
        govde.Children.Add(Kart(TanimListesi(
            ("Alet", Yatay(8, Baglanti(alet.Metin("alet_no"), () => Gezgin.Ac("olcu_aleti", aletId)),
                DvArayuz.MuayeneRozeti(alet.Metin("muayene_durumu")))),
            ("Müşteri", app.GorunumAdi("musteri", alet.Tam("musteri_id"))
                + (!Cevir.Bos(alet["sube_adi"]) ? " — " + alet.Metin("sube_adi") : string.Empty)),
            ("Tür", aletTuru?.Metin("ad") ?? "—"),
            ("Marka / model / seri", (alet.Metin("marka") + " " + alet.Metin("model")).Trim()
                + " · SN " + alet.Metin("seri_no")),
            ("Metroloji", ozet),
            ("Mevcut mühür", Cevir.Bos(alet["mevcut_muhur_no"]) ? "—" : alet.Metin("mevcut_muhur_no")),
            ("Sonraki muayene", Cevir.Bos(alet["sonraki_muayene_tarihi"]) ? "—"
                : Tr.TarihBicim(alet["sonraki_muayene_tarihi"]))),
            "Alet"));

        // Önerilen test noktaları — alet kartı değerlerinden.
        var noktalar = Dv.TestNoktalari(app, alet, aletTuru, carpan);
        // The n column is filled only when e is positive and the point has a load, which avoids
        // dividing by zero.
        var e = alet.Ondalik("e_degeri");
        var satirlar = noktalar.Select(p =>
        {
            var turKod = p.Metin("test_turu");
            // n = load / e; for example, a load of 10 with e = 0.005 gives 2000, shown as "2000e".
            decimal? yukE = e > 0 && p["yuk"] is not null ? p.Ondalik("yuk") / e : null;
            var yukMetin = p["yuk"] is null ? "—"
                : Tr.SayiKisa(p["yuk"]) + " " + (turKod == "ucret" ? "TL" : turKod == "mesafe" ? "km" : birim);
            return (object?[])
            [
                Dv.TestTuru.GetValueOrDefault(turKod, turKod), p.Metin("nokta"), yukMetin,
                !yukE.HasValue ? "—" : Tr.SayiKisa(yukE, 0) + "e",
                Kalin(p["mpe"] is null ? "—" : "± " + Tr.SayiKisa(p["mpe"])),
            ];
        }).ToList();
        // The hint text is chosen by the type's hata_yontemi. A missing type gives an empty method
        // and falls to the last branch.
        var yontem = aletTuru?.Metin("hata_yontemi") ?? string.Empty;
        string ipucu;
        if (yontem == "tarti_e")
        {
            // The carrier point count defaults to 4 when unset. Four or fewer selects the Max/3
            // eccentric-load text; more selects Max/(N−1).
            var noktaSayisi = aletTuru!["tasiyici_nokta_sayisi"] is null ? 4L : aletTuru.Tam("tasiyici_nokta_sayisi");
            ipucu = "İzin verilen hata n = L / e değerine ve doğruluk sınıfına göre 0,5e / 1e / 1,5e (OIML R76), kullanımdaki alette çarpanla. Sıfır noktasında |E0| ≤ 0,25e. Eksantrik yük "
                + (noktaSayisi <= 4 ? "Max/3" : "Max/(N−1)")
                + ", tekrarlanabilirlikte max(E) − min(E) ≤ izin verilen hata. Değişim noktası yönteminde E = I + e/2 − ΔL − L.";
        }
        else if (yontem == "yuzde")
        {
            // An unset or zero multiplier is displayed as 2. Categories other than taksimetre get
            // the minimum-quantity note, and taksimetre gets the fare note instead.
            var mmq = aletTuru!.Ondalik("mmq_carpani");
            ipucu = "İzin verilen hata = uygulanan miktar × %" + Tr.SayiKisa(aletTuru["ilk_muayene_hata_yuzde"]) + " × çarpan"
                + (aletTuru.Metin("kategori") != "taksimetre"
                    ? "; asgari ölçülen miktarda ayrıca ×" + Tr.SayiKisa(mmq != 0 ? mmq : 2m)
                        + ". Ürün ve ortam sıcaklığı farkı 5 °C'yi aşarsa ölçümü tekrarlayın."
                    : "; ücret testinde beklenen ücret ayarlardaki açılış ve km ücretinden.");
        }
        else
            ipucu = "Bu alet türü için hata sınırı hesaplanmıyor.";
        // Each segment re-navigates with its carpan value, keeping alet and is_emri. Because the
        // parameters are replaced, q is lost.
        govde.Children.Add(Kart(Dikey(12,
            Segment(
            [
                ("Kullanımdaki alet (×" + Tr.SayiKisa(Dv.Carpan(aletTuru, "kullanim")) + ")", carpan == "kullanim",
                    () => git(new { alet = aletId, is_emri = isEmriId, carpan = "kullanim" })),
                ("İlk muayene / yeni kurulum", carpan == "ilk",
                    () => git(new { alet = aletId, is_emri = isEmriId, carpan = "ilk" })),
            ]),
            Tablo([new TabloSutunu("Test"), new TabloSutunu("Nokta", false, "2*"), new TabloSutunu("Uygulanan", true),
                   new TabloSutunu("n", true), new TabloSutunu("İzin verilen hata", true)], satirlar,
                null, null, "Max / e değeri girilmemiş: alet kartını tamamlayın."),
            Ipucu(ipucu)),
            "Önerilen test noktaları"));

        // Alet aktif ya da arızalı değilse servis kaydı açılmaz.
        var durumKod = alet.Metin("durum");
        // Only aktif or arizali allow a service record. Any other status, including an empty one,
        // shows the warning and hides the form.
        bool musaitDegil = durumKod is not ("aktif" or "arizali");
        if (musaitDegil)
            govde.Children.Add(Uyari("Bu alet takip dışı (" + app.Goster("olcu_aleti", "durum", alet["durum"])
                + "); servis kaydı açmadan önce kartı güncelleyin.", "uyari"));

        // The form needs both an available instrument and write permission on servis_kaydi.
        if (!musaitDegil && app.Kimlik.Izin("servis_kaydi", "yaz"))
        {
            // The options are work orders of the same customer in an open state, limited to the
            // technician's own for technician sessions, newest planned first.
            var kosul = new Kosul { ["musteri_id"] = alet.Tam("musteri_id"), ["durum"] = new[] { "acik", "planlandi", "sahada" } };
            if (teknisyenMi) kosul["atanan"] = uid;
            var secenekler = app.Listele("is_emri", kosul, "planlanan_tarih DESC")
                .Select(ie => new SecimOgesi(ie.Id.ToString(Inv), ie.Metin("is_emri_no") + " — "
                    + app.Goster("is_emri", "tur", ie["tur"]) + (!Cevir.Bos(ie["planlanan_tarih"])
                        ? " (" + Tr.TarihBicim(ie["planlanan_tarih"]) + ")" : string.Empty))).ToList();
            // The current work order is preselected when given; otherwise the first option is
            // used. With no options the value is null, leaving the "without work order" entry.
            var varsayilanIe = isEmriId != 0
                ? isEmriId.ToString(Inv) : secenekler.FirstOrDefault()?.Deger;
            var ieSecim = Secim("İş emri", secenekler, varsayilanIe, "— İş emri olmadan —");
            var carpanSecim = Secim("Hata sınırı",
                [new SecimOgesi("kullanim", "Kullanımdaki alet (periyodik)"), new SecimOgesi("ilk", "İlk muayene / yeni kurulum")],
                carpan, null);
            SecimAlani? teknisyenSecim = null;
            // Only non-technicians get a technician picker, preselected to the current user when
            // uid is non-zero.
            if (!teknisyenMi)
                teknisyenSecim = Secim("Teknisyen",
                    Dv.SahaKullanicilari(app).Select(x => new SecimOgesi(x.Key.ToString(Inv), x.Value)),
                    uid != 0 ? uid.ToString(Inv) : null, "Seçiniz…");
            var ayarOncesi = OnayKutusu("Ayar öncesi (\"bulunan durum\") ölçüm satırlarını da ekle");
            var alanlar = new List<(UIElement Alan, AlanGenisligi Genislik)>
            {
                (ieSecim, AlanGenisligi.Yarim), (carpanSecim, AlanGenisligi.Yarim),
            };
            if (teknisyenSecim is not null) alanlar.Add((teknisyenSecim, AlanGenisligi.Yarim));
            alanlar.Add((ayarOncesi, AlanGenisligi.Tam));

            var formIcerik = Dikey(12, Form(alanlar.ToArray()));
            formIcerik.Children.Add(Buton("Servis kaydını aç", "ana", "alet", () =>
            {
                // The blank "without work order" choice is not numeric, so it becomes 0, meaning
                // no link.
                var ieId = Cevir.SayisalMi(ieSecim.SeciliDeger) ? Cevir.Tam(ieSecim.SeciliDeger) : 0L;
                // Technician sessions always record themselves. Others record the picked user,
                // falling back to uid when nothing numeric is picked.
                ServisKaydiAc(app, aletId, ieId, carpanSecim.SeciliDeger == "ilk" ? "ilk" : "kullanim",
                    teknisyenMi ? uid : (Cevir.SayisalMi(teknisyenSecim?.SeciliDeger) ? Cevir.Tam(teknisyenSecim!.SeciliDeger) : uid),
                    ayarOncesi.Deger, teknisyenMi, b);
            }));
            // The checklist expander is added only when the type has a non-empty kontrol_listesi.
            if (!Cevir.Bos(aletTuru?["kontrol_listesi"]))
            {
                var kontrolListesi = new Expander { Header = "Saha kontrol listesi", Content = Yazi(aletTuru!.Metin("kontrol_listesi"), false, 13, false, true), Margin = new Thickness(0, 4, 0, 0) };
                kontrolListesi.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                formIcerik.Children.Add(kontrolListesi);
            }
            govde.Children.Add(Kart(formIcerik, "Servis kaydı aç"));
        }

        // Shows the five most recent service records of this instrument; clicking a row opens that
        // record by its index in gecmisListe.
        var gecmisListe = app.Listele("servis_kaydi", new Kosul { ["olcu_aleti_id"] = alet.Id }, "islem_tarihi DESC", 5);
        var gecmisler = gecmisListe.Select(s => (object?[])
        [
            Kalin(s.Metin("servis_no")), Tr.TarihSaatBicim(s["islem_tarihi"]),
            app.KullaniciAdi(s.Tam("teknisyen")), app.Goster("servis_kaydi", "islem_turleri", s["islem_turleri"]),
            SecimRozeti(app, "servis_kaydi", "genel_sonuc", s["genel_sonuc"]),
            Cevir.Bos(s["yeni_muhur_id"]) ? "—" : app.GorunumAdi("muhur", s.Tam("yeni_muhur_id")),
        ]).ToList();
        govde.Children.Add(Kart(Tablo(
            [new TabloSutunu("Servis"), new TabloSutunu("Tarih"), "Teknisyen", new TabloSutunu("İşlemler", false, "2*"),
             "Sonuç", "Takılan mühür"], gecmisler,
            null, i => Gezgin.Ac("servis_kaydi", gecmisListe[i].Id),
            "Bu alet için servis kaydı yok."), "Son servis kayıtları"));

        // This path returns a SayfaIcerigi with a title, whereas the early exits in Ciz return the
        // bare stack.
        return new SayfaIcerigi(govde, "Saha formu — " + alet.Metin("alet_no"));
    }

    /// <summary>
    /// Servis kaydını test noktalarıyla birlikte açar; bağlı iş emri açık ya da planlı ise
    /// "sahada" durumuna alınır. Başarıda kaydın kimliğini, aksi halde null döner.
    /// </summary>
    /// <param name="app">Çekirdek uygulama.</param>
    /// <param name="aletId">Ölçü aleti kimliği.</param>
    /// <param name="isEmriId">Bağlı iş emri (yoksa 0).</param>
    /// <param name="carpan">Hata sınırı kesimi: "kullanim" ya da "ilk".</param>
    /// <param name="teknisyen">Ölçümü yapan saha kullanıcı kimliği.</param>
    /// <param name="ayarOncesi">Ayar öncesi (bulunan durum) satırları da eklensin mi.</param>
    /// <param name="teknisyenMi">Oturum teknisyen mi (aletin müşterisi kontrol edilir).</param>
    /// <param name="b">Kayıt açıldıktan sonra tazelenecek sayfa bağlamı (null ise düzenleyici açılmaz).</param>
    public static long? ServisKaydiAc(Uygulama app, long aletId, long isEmriId, string carpan,
        long teknisyen, bool ayarOncesi, bool teknisyenMi, SayfaBaglami? b)
    {
        var alet = app.Bul("olcu_aleti", aletId);
        // The method takes only an id, so it repeats the lookup and the technician customer check.
        // On failure it reports an error and returns null before anything is saved.
        if (alet is null || (teknisyenMi && !Dv.TeknisyenMusterileri(app).Contains(alet.Tam("musteri_id"))))
        {
            app.Bildir("hata", "Alet bulunamadı ya da size atanmış bir iş emrinin müşterisine ait değil.");
            return null;
        }
        var tur = app.Bul("alet_turu", alet.Tam("alet_turu_id"));
        // Assigned inside the lambda. If Dene reports failure, the method returns null and the
        // work order is left untouched.
        long sid = 0;
        // The record starts as a taslak of type kontrol, copies the instrument's current seal
        // number as the old seal, marked saglam. The test points from Dv.TestNoktalari go in the
        // same save, using the same carpan and ayarOncesi.
        if (!Dene(app, () => sid = app.Kaydet("servis_kaydi", new Kayit
        {
            ["olcu_aleti_id"] = alet.Id,
            ["is_emri_id"] = isEmriId != 0 ? isEmriId : null,
            ["teknisyen"] = teknisyen,
            ["islem_tarihi"] = Tr.Simdi(),
            ["mpe_carpani"] = carpan,
            ["islem_turleri"] = "kontrol",
            ["eski_muhur_no"] = alet["mevcut_muhur_no"],
            ["eski_muhur_durumu"] = "saglam",
            ["etalon1_id"] = Dv.EtalonOner(app, tur, alet, teknisyen),
            ["onay_durumu"] = "taslak",
        }, null, Dv.TestNoktalari(app, alet, tur, carpan, ayarOncesi), KaydetSecenek.SessizSecenek)))
            return null;
        if (isEmriId != 0)
        {
            var ie = app.Bul("is_emri", isEmriId);
            // The work order moves to sahada only from acik or planlandi. A failure here only
            // raises a warning, and the saved service record stays.
            if (ie is not null && ie.Metin("durum") is "acik" or "planlandi")
            {
                try { app.Kaydet("is_emri", new Kayit { ["durum"] = "sahada" }, isEmriId, null, KaydetSecenek.SessizSecenek); }
                catch (DogrulamaHatasi e) { app.Bildir("uyari", "İş emri sahada durumuna alınamadı: " + string.Join(" ", e.Hatalar.Values)); }
                catch (Hata e) { app.Bildir("uyari", "İş emri sahada durumuna alınamadı: " + e.Message); }
            }
        }
        // Both record types are announced with id 0 after the save.
        KayitIslemleri.Duyur("servis_kaydi", 0);
        KayitIslemleri.Duyur("is_emri", 0);
        app.Bildir("basari", "Servis kaydı açıldı. Göstergeleri girin: hata ve uygunluk her satırda hesaplanır. Ayar / tamir yaptıysanız işlem türünü işaretleyip zimmetinizden takılan mührü seçin.");
        // With a null b, nothing opens and nothing refreshes; only the new id is returned.
        if (b is not null)
        {
            Gezgin.Duzenle("servis_kaydi", sid);
            b.Yenile();
        }
        return sid;
    }

    // ---------- iş emri ----------

    private static object IsEmriBolumu(Uygulama app, SayfaBaglami b, Yigin govde, Kayit ie,
        Func<long, bool> izinliMusteri, Action<object?> git)
    {
        // The customer may be null, in which case the customer cell shows an empty title.
        var musteri = app.Bul("musteri", ie.Tam("musteri_id"));
        var ieId = ie.Id;
        var durum = Yatay(8);
        // Start is offered for acik and planlandi, and Complete also for sahada. In any other
        // state no button is added, and the empty row is left out below.
        if (ie.Metin("durum") is "acik" or "planlandi")
            durum.Children.Add(Buton("İşe başla", "ikincil", "saat", () => Gec(app, ieId, "sahada", izinliMusteri, b)));
        if (ie.Metin("durum") is "acik" or "planlandi" or "sahada")
            durum.Children.Add(Buton("İşi tamamla", "basari", "onay", () => Gec(app, ieId, "tamamlandi", izinliMusteri, b)));
        // An empty phone number shows "—".
        var telefon = musteri?.Metin("telefon") ?? string.Empty;
        // The two-line cell is used only when the customer exists and has an address.
        UIElement musteriHucre = musteri is null || Cevir.Bos(musteri["adres"])
            ? Yazi(musteri?.Metin("unvan") ?? string.Empty, false, 13, false, true)
            : IkiSatir(musteri.Metin("unvan"), musteri.Metin("adres") + " " + musteri.Metin("ilce"));
        // The date and time are joined and then trimmed, so an empty time part leaves no trailing
        // space.
        var isMetni = app.Goster("is_emri", "tur", ie["tur"])
            + (!Cevir.Bos(ie["planlanan_tarih"])
                ? " · " + (Tr.TarihBicim(ie["planlanan_tarih"]) + " "
                    + Dv.Kes(ie.Metin("planlanan_saat"), 5)).Trim()
                : string.Empty);
        var baslik = Yatay(8,
            Baglanti(ie.Metin("is_emri_no"), () => Gezgin.Ac("is_emri", ieId)),
            SecimRozeti(app, "is_emri", "durum", ie["durum"]));
        if (ie.Metin("oncelik") == "acil") baslik.Children.Add(Rozet("Acil", "kirmizi"));
        var govdeKutu = Dikey(12,
            TanimListesi(
                ("İş emri", baslik),
                ("Müşteri", musteriHucre),
                ("Telefon", telefon.Length > 0 ? Tr.TelefonBicim(telefon) : "—"),
                ("İş", isMetni),
                ("Not", ie.Metin("notlar"))));
        if (durum.Children.Count > 0) govdeKutu.Children.Add(durum);
        govde.Children.Add(Kart(govdeKutu, "İş emri"));

        // Müşterinin aletleri: bu iş emrinde servis kaydı olanlar kayda, olmayanlar test noktalarına gider.
        var kayitlar = new Dictionary<long, Kayit>();
        // Maps instrument id to this work order's service record. If an instrument has several
        // records, the last one listed wins.
        foreach (var kayit in app.Listele("servis_kaydi", new Kosul { ["is_emri_id"] = ieId }))
            kayitlar[kayit.Tam("olcu_aleti_id")] = kayit;
        // Only the customer's active or faulty instruments are listed, matching the statuses that
        // allow a service record.
        var aletKosul = new Kosul
        {
            ["musteri_id"] = ie.Tam("musteri_id"),
            ["kayit_tipi"] = "alet",
            ["durum"] = new[] { "aktif", "arizali" },
        };
        var satirlar = app.Listele("olcu_aleti", aletKosul, "sube_adi ASC, alet_no ASC").Select(a =>
        {
            var kayit = kayitlar.GetValueOrDefault(a.Id);
            var aid = a.Id;
            var sube = a.Metin("sube_adi")
                + (!Cevir.Bos(a["tabanca_no"]) ? " · Tabanca " + a.Tam("tabanca_no").ToString(Inv) : string.Empty);
            UIElement islem;
            // With a record, the link opens the editor and refreshes only when Duzenle returns
            // true. Without one, the button opens the instrument view while keeping this work
            // order.
            if (kayit is not null)
            {
                var sid = kayit.Id;
                islem = Yatay(6,
                    Baglanti(kayit.Metin("servis_no"), () => { if (Gezgin.Duzenle("servis_kaydi", sid)) b.Yenile(); }),
                    SecimRozeti(app, "servis_kaydi", "genel_sonuc", kayit["genel_sonuc"]));
            }
            else
                islem = Buton("Test noktaları / servis kaydı", "ikincil", "alet",
                    () => git(new { alet = aid, is_emri = ieId }));
            var vade = new StackPanel();
            vade.Children.Add(Yazi(Tr.TarihBicim(a["sonraki_muayene_tarihi"]), false, 13, false, false));
            var rozet = MuayeneRozeti(a.Metin("muayene_durumu"));
            // A vertical StackPanel stretches its children by default; left alignment keeps the
            // badge at its natural width.
            if (rozet is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;
            vade.Children.Add(rozet);
            return (object?[])
            [
                IkiSatir(a.Metin("alet_no"), sube.Length > 0 ? sube : null, true),
                IkiSatir(app.GorunumAdi("alet_turu", a.Tam("alet_turu_id")),
                    (a.Metin("marka") + " " + a.Metin("model")).Trim() + " · SN " + a.Metin("seri_no")),
                vade, islem,
            ];
        }).ToList();
        // The quick card is prefilled with this work order's customer id and needs write
        // permission on olcu_aleti.
        var hizliAlet = app.Kimlik.Izin("olcu_aleti", "yaz")
            ? Buton("Hızlı alet kartı", "hayalet", "ekle",
                () => { if (Gezgin.YeniKayit("olcu_aleti", new { musteri_id = ie.Tam("musteri_id") }) is not null) b.Yenile(); })
            : null;
        govde.Children.Add(Kart(
            Tablo([new TabloSutunu("Alet", false, "1.2*"), new TabloSutunu("Tür / seri", false, "2*"),
                   new TabloSutunu("Vade"), new TabloSutunu("Bu ziyarette")], satirlar,
                null, null, "Müşterinin kayıtlı aleti yok; aleti arayın ya da yeni kart açın."),
            "Müşterinin aletleri", hizliAlet));
        return new SayfaIcerigi(govde, "Saha formu — " + ie.Metin("is_emri_no"));
    }

    /// <summary>
    /// İş emrini hedef duruma geçirir; başlama ya da bitiş zamanını işler. Müşterisine
    /// erişim izni olmayan iş emri değiştirilmez.
    /// </summary>
    private static void Gec(Uygulama app, long ieId, string hedef, Func<long, bool> izinliMusteri, SayfaBaglami b)
    {
        // The work order is read again at click time. If it is missing or its customer is not
        // allowed, the method returns without saving or refreshing.
        var ie = app.Bul("is_emri", ieId);
        if (ie is null || !izinliMusteri(ie.Tam("musteri_id"))) return;
        var veri = new Kayit { ["durum"] = hedef };
        // Moving to sahada stamps baslama_zamani, and any other target stamps bitis_zamani.
        veri[hedef == "sahada" ? "baslama_zamani" : "bitis_zamani"] = Tr.Simdi();
        if (Dene(app, () => app.Kaydet("is_emri", veri, ieId, null, KaydetSecenek.SessizSecenek)))
        {
            app.Bildir("basari", hedef == "sahada" ? "İşe başlandı." : "İş emri tamamlandı; fatura verisi hazırlandı.");
            KayitIslemleri.Duyur("is_emri", ieId);
        }
        // Runs whether or not the save succeeded, so the page always shows the stored state.
        b.Yenile();
    }
}
