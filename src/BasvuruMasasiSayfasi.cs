/*
 * Runs the inspection application workflow for measuring instruments in three steps: it builds a
 * pool of instruments that need inspection, turns the selected ones into application records, and
 * writes per-item results back onto an application. Havuz returns groups under a "kurum|il|ilce"
 * key, with "—" standing for an empty province or district. BasvuruOlustur and HavuzCiz split that
 * key on '|' to get the parts back. Ciz reads the page parameters and hands off to HavuzCiz or
 * SonucCiz. HavuzCiz's button calls BasvuruOlustur with the pool it drew, and SonucCiz's button
 * calls SonuclariIsle. AletListesi exports an application's line items as a table.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace DamgaVakti;

/// <summary>Muayene başvurusu: havuz → başvuru → sonuç işleme.</summary>
public static class BasvuruMasasiSayfasi
{
    /// <summary>
    /// Ids and years are formatted with the invariant culture, so parameter values and stored years
    /// do not depend on the user's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Havuz: tamir sonrası / yaklaşan / gecikmiş / ret durumundaki aktif aletler,
    /// üstüne muayeneye hazır servis kayıtlarının aletleri eklenip kurum + il + ilçe grubuyla listelenir.
    /// </summary>
    public static SortedDictionary<string, List<Kayit>> Havuz(Uygulama app, out Dictionary<long, Kayit> hazirServis)
    {
        // Instrument types keyed by id; each type supplies the inspecting institution and the
        // inspection fee.
        var turler = Dv.AletTurleri(app);
        // Açık başvurudaki aletler havuza yeniden girmesin: aynı alete ikinci açık başvuru açılmaz.
        var acikBasvurudaki = app.Db.KolonTam(
            "SELECT DISTINCT k.`olcu_aleti_id` FROM `basvuru_kalem` k " +
            "JOIN `muayene_basvuru` b ON b.`id` = k.`muayene_basvuru_id` WHERE b.`durum` IN (?, ?, ?, ?)",
            Dv.AcikBasvuru.Cast<object>().ToList()).ToHashSet();
        // COALESCE with an early fallback date lets never-inspected instruments match any ready
        // service record. The ascending order on islem_tarihi is what lets the overwrite in the
        // loop below keep the latest record.
        var hazir = app.Db.Satirlar(
            "SELECT s.`id`, s.`olcu_aleti_id`, s.`servis_no`, s.`basvuru_son_tarih` FROM `servis_kaydi` s " +
            "JOIN `olcu_aleti` a ON a.`id` = s.`olcu_aleti_id` " +
            "WHERE s.`muayeneye_hazir` = 1 AND s.`islem_tarihi` >= COALESCE(a.`son_muayene_tarihi`, ?) ORDER BY s.`islem_tarihi`",
            "1900-01-01");
        // The out dictionary is keyed by instrument id and passed on to BasvuruOlustur and
        // HavuzCiz, which use it for the repair flag, the service link and pre-checking.
        hazirServis = [];
        foreach (var h in hazir)
        {
            // Aynı alet için birden çok hazır servis kaydı varsa en yenisi kazanır.
            hazirServis[h.Tam("olcu_aleti_id")] = h;
        }

        // Insertion order is kept, so status-matched instruments come first, ordered by due date,
        // followed by instruments added only through a ready service record. Keying by id removes
        // duplicates between the two sources.
        OrderedDictionary<long, Kayit> aday = new();
        var kosul = new Kosul
        {
            ["kayit_tipi"] = "alet",
            ["durum"] = new[] { "aktif", "arizali" },
            ["muayene_durumu"] = new[] { "tamir_sonrasi", "yaklasan", "gecikmis", "ret" },
        };
        foreach (var k in app.Listele("olcu_aleti", kosul, "sonraki_muayene_tarihi ASC", null, 0))
        {
            aday[k.Id] = k;
        }

        // An instrument with a ready service record can lack a matching inspection status, so it
        // is loaded on its own. It is admitted only if it is an active or faulty record of type
        // alet.
        foreach (var id in hazirServis.Keys)
        {
            if (aday.ContainsKey(id))
            {
                continue;
            }
            var alet = app.Bul("olcu_aleti", id);
            if (alet is not null && alet.Metin("durum") is "aktif" or "arizali" && alet.Metin("kayit_tipi") == "alet")
            {
                aday[id] = alet;
            }
        }

        SortedDictionary<string, List<Kayit>> gruplar = new(StringComparer.Ordinal);
        foreach (var (aletId, alet) in aday)
        {
            // The open-application exclusion runs here, after both sources are merged, so it
            // covers instruments from either source.
            if (acikBasvurudaki.Contains(aletId))
            {
                continue;
            }
            // When the type is unknown or has no institution set, the instrument falls back to
            // "il_mudurlugu".
            var kurum = turler.GetValueOrDefault(alet.Tam("alet_turu_id"))?.MetinVeyaNull("muayene_kurumu") ?? "il_mudurlugu";
            var il = alet.Metin("il");
            var ilce = alet.Metin("ilce");
            // Example: institution "belediye", province "Ankara", empty district gives
            // "belediye|Ankara|—". The ordinal SortedDictionary orders groups by the raw key, so
            // institution code sorts first, then province.
            var anahtar = $"{kurum}|{(il.Length > 0 ? il : "—")}|{(ilce.Length > 0 ? ilce : "—")}";
            if (!gruplar.TryGetValue(anahtar, out var liste))
            {
                gruplar[anahtar] = liste = [];
            }

            liste.Add(alet);
        }

        return gruplar;
    }

    /// <summary>Seçili aletlerden kurum + ilçe grubu başına başvuru kaydı + kalemler oluşturur.</summary>
    public static List<long> BasvuruOlustur(Uygulama app, SortedDictionary<string, List<Kayit>> gruplar,
        Dictionary<long, Kayit> hazirServis, ICollection<long> secili)
    {
        // All groups are written inside one app.Db.Islem callback. The ids collected in olusan are
        // returned only after that call completes.
        var turler = Dv.AletTurleri(app);
        List<long> olusan = [];
        app.Db.Islem(() =>
        {
            foreach (var (anahtar, liste) in gruplar)
            {
                // Only checked instruments count. A group with none is skipped, so the result can
                // be empty, and HavuzCiz reports that as "nothing selected".
                List<Kayit> secilenler = [.. liste.Where(a => secili.Contains(a.Id))];
                if (secilenler.Count == 0)
                {
                    continue;
                }

                var parca = anahtar.Split('|');
                var kurum = parca[0];
                var il = parca[1];
                var ilce = parca[2];

                List<Kayit> kalemler = [];
                var tamirSonrasiSayisi = 0;
                foreach (var alet in secilenler)
                {
                    var h = hazirServis.GetValueOrDefault(alet.Id);
                    // An item counts as post-repair when the instrument's status says so, or when
                    // its ready service record carries an application deadline.
                    var tamir = alet.Metin("muayene_durumu") == "tamir_sonrasi"
                        || (h is not null && !Cevir.Bos(h["basvuru_son_tarih"]));
                    tamirSonrasiSayisi += tamir ? 1 : 0;
                    // Inspection type: post-repair wins. Otherwise it is "ilk" when there is
                    // neither a last inspection date nor a last stamp year, and "periyodik"
                    // otherwise. The fee is taken from the instrument type, or 0 when the type is
                    // unknown.
                    kalemler.Add(new Kayit
                    {
                        ["olcu_aleti_id"] = alet.Id,
                        ["servis_kaydi_id"] = h?.Tam("id"),
                        ["muayene_turu"] = tamir
                            ? "tamir_sonrasi"
                            : Cevir.Bos(alet["son_muayene_tarihi"]) && Cevir.Bos(alet["son_damga_yili"])
                                ? "ilk"
                                : "periyodik",
                        ["harc"] = turler.GetValueOrDefault(alet.Tam("alet_turu_id"))?.Ondalik("muayene_harci") ?? 0m,
                        ["sonuc"] = "bekliyor",
                    });
                }

                // Empty parts were stored as "—" in the key; that marker is turned back into an
                // empty prefix here and into null just below.
                var ilOnEk = il != "—" ? il + " " : "";
                // Example: for "belediye" with province "Ankara" and district "—", the name is
                // "Ankara Belediyesi Ölçü Ayar Memurluğu". Other institutions get the province
                // prefix plus their Dv.Kurum label, or the raw code if it has no label.
                var kurumAdi = kurum == "belediye"
                    ? ilOnEk + (ilce != "—" ? ilce + " " : "") + "Belediyesi Ölçü Ayar Memurluğu"
                    : ilOnEk + Dv.Kurum.GetValueOrDefault(kurum, kurum);

                var ilVeyaNull = il != "—" ? il : null;
                var ilceVeyaNull = ilce != "—" ? ilce : null;
                // Application type: "tamir_sonrasi" when every item is post-repair, "karma" when
                // only some are, and "periyodik" when none are. For example, 1 repair item out of
                // 3 gives "karma". The returned id is collected for the caller.
                var basvuruKaydi = app.Kaydet("muayene_basvuru", new Kayit
                {
                    ["muayene_kurumu"] = kurum,
                    ["kurum_adi"] = kurumAdi,
                    ["il"] = ilVeyaNull,
                    ["ilce"] = ilceVeyaNull,
                    ["basvuru_turu"] = tamirSonrasiSayisi == kalemler.Count
                        ? "tamir_sonrasi"
                        : tamirSonrasiSayisi > 0 ? "karma" : "periyodik",
                    ["basvuru_tarihi"] = Tr.Bugun(),
                    ["durum"] = "hazirlaniyor",
                }, null, kalemler, KaydetSecenek.SessizSecenek);
                olusan.Add(basvuruKaydi);
            }
        });
        return olusan;
    }

    public sealed record SonucGirdisi(string Sonuc, string? DamgaYili, string? DamgaNo, string? RetNedeni);

    /// <summary>Kalemlere girilen sonuçları işler, başvuruyu "muayene yapıldı" durumuna getirir.</summary>
    public static string SonuclariIsle(Uygulama app, long basvuruId, string tarih,
        IReadOnlyDictionary<long, SonucGirdisi> girdiler)
    {
        // A missing application throws Hata, which DvArayuz.Dene in SonucCiz turns into a failed
        // attempt.
        var bas = app.Bul("muayene_basvuru", basvuruId) ?? throw new Hata("Başvuru bulunamadı.");
        List<Kayit> kalemKayit = [];
        // These four keys are the only accepted results; sunulmadi is counted but not shown in the
        // returned message.
        Dictionary<string, int> sayilar = new()
        {
            ["uygun"] = 0, ["ret"] = 0, ["bekliyor"] = 0, ["sunulmadi"] = 0,
        };
        // The loop runs over the stored items, not the inputs. Inputs for unknown item ids are
        // ignored, and items without input keep their stored result.
        foreach (var kalem in app.Kalemler("muayene_basvuru", basvuruId))
        {
            var g = girdiler.GetValueOrDefault(kalem.Id);
            // Tanınmayan sonuç değeri bekliyor sayılır.
            var sonuc = Dv.Metin(g?.Sonuc ?? kalem.Metin("sonuc"));
            if (!sayilar.ContainsKey(sonuc))
            {
                sonuc = "bekliyor";
            }
            sayilar[sonuc]++;

            var yilGirdi = Dv.Metin(g?.DamgaYili);
            // The year comes from the input when it is numeric and non-zero; otherwise it is the
            // first four characters of tarih. This assumes tarih starts with a four-digit year, as
            // the yyyy-MM-dd value from SonucCiz does.
            var yil = Cevir.SayisalMi(yilGirdi) && Cevir.Tam(yilGirdi) != 0 ? Cevir.Tam(yilGirdi) : Cevir.Tam(tarih[..4]);
            // The stamp number falls back to the stored value, but the rejection reason is read
            // only from the input.
            var damgaNo = Dv.Metin(g?.DamgaNo ?? kalem.Metin("damga_no"));
            var retNedeni = Dv.Metin(g?.RetNedeni);
            // The existing item id and its instrument, service, type and fee values are carried
            // over unchanged; only the result-related fields are recomputed.
            kalemKayit.Add(new Kayit
            {
                ["id"] = kalem.Id,
                ["olcu_aleti_id"] = kalem["olcu_aleti_id"],
                ["servis_kaydi_id"] = kalem["servis_kaydi_id"],
                ["muayene_turu"] = kalem["muayene_turu"],
                ["harc"] = kalem["harc"],
                ["sonuc"] = sonuc,
                ["muayene_tarihi"] = (sonuc is "uygun" or "ret")
                    ? (kalem.Metin("sonuc") == sonuc && !Cevir.Bos(kalem["muayene_tarihi"]) ? kalem["muayene_tarihi"] : tarih)
                    : null,
                ["damga_yili"] = sonuc == "uygun" ? yil.ToString(Inv) : null,
                ["damga_no"] = damgaNo.Length > 0 ? damgaNo : null,
                ["ret_nedeni"] = sonuc == "ret" && retNedeni.Length > 0 ? retNedeni : null,
            });
        }

        var randevuTarihi = bas.Metin("randevu_tarihi");
        // An application already marked sonuclar_islendi or iptal keeps its status; any other
        // becomes muayene_yapildi. An empty appointment date is filled with the inspection date.
        var degerler = new Kayit
        {
            ["durum"] = bas.Metin("durum") is "sonuclar_islendi" or "iptal"
                ? bas["durum"]
                : "muayene_yapildi",
            ["randevu_tarihi"] = randevuTarihi.Length > 0 ? randevuTarihi : tarih,
        };

        app.Kaydet("muayene_basvuru", degerler, basvuruId, kalemKayit, KaydetSecenek.SessizSecenek);
        // The message counts uygun and ret results, and adds bekliyor only when it is non-zero.
        return $"Sonuçlar işlendi: {sayilar["uygun"]} uygun (vadeleri yenilendi), {sayilar["ret"]} ret" +
               (sayilar["ret"] > 0 ? " (tamir iş emri taslakları açıldı)" : "") +
               (sayilar["bekliyor"] > 0 ? $", {sayilar["bekliyor"]} bekliyor" : "") + ".";
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Clearing all parameters first drops stale v/id values, so the newly chosen tab and
        // application decide what is drawn after the refresh.
        void SekmeAc(string s, long basvuru = 0)
        {
            b.Parametreler.Clear();
            b.Parametreler["sekme"] = s;
            if (basvuru != 0)
            {
                b.Parametreler["basvuru"] = basvuru.ToString(Inv);
            }

            b.Yenile();
        }

        var v = Dv.Metin(b.Al("v"));
        var id = Dv.Metin(b.Al("id"));
        var istenen = Dv.Metin(b.Al("basvuru"));
        // When the page is opened from an application record (v is muayene_basvuru), that record's
        // id wins over the basvuru parameter. A non-numeric value becomes 0.
        var seciliId = v == "muayene_basvuru"
            ? (Cevir.SayisalMi(id) ? Cevir.Tam(id) : 0)
            : (Cevir.SayisalMi(istenen) ? Cevir.Tam(istenen) : 0);
        var sekme = Dv.Metin(b.Al("sekme"));
        if (sekme.Length == 0)
        {
            // With no tab given, a known application opens the result tab and anything else opens
            // the pool.
            sekme = seciliId != 0 ? "sonuc" : "havuz";
        }

        // Any unrecognised tab value falls back to the pool.
        if (sekme is not ("havuz" or "sonuc"))
        {
            sekme = "havuz";
        }

        var turler = Dv.AletTurleri(app);
        Border segment = Ui.Segment([
            ("Başvuru havuzu", sekme == "havuz", () => SekmeAc("havuz")),
            ("Sonuç girişi", sekme == "sonuc", () => SekmeAc("sonuc"))]);
        segment.HorizontalAlignment = HorizontalAlignment.Left;
        Yigin govde = Ui.Dikey(16, segment);

        if (sekme == "havuz")
        {
            return HavuzCiz(app, b, govde, turler);
        }

        // Open applications are listed by appointment date to fill the selector; the dropdown
        // label includes the appointment date when one exists.
        var acikBasvurular = app.Listele("muayene_basvuru", new Kosul { ["durum"] = Dv.AcikBasvuru }, "randevu_tarihi ASC", null, 0);
        List<SecimOgesi> secenekler = acikBasvurular.Select(x => new SecimOgesi(x.Id.ToString(Inv),
            x.Metin("basvuru_no") + " — " + x.Metin("kurum_adi") +
            (!Cevir.Bos(x["randevu_tarihi"]) ? " (randevu " + Tr.TarihBicim(x["randevu_tarihi"]) + ")" : ""), null, null)).ToList();
        SecimAlani secim = Ui.Secim(null, secenekler, seciliId != 0 ? seciliId.ToString(Inv) : null, "Açık başvuru seçin…");
        secim.Width = 460;
        // With nothing or something non-numeric selected, 0 is passed, which leads to the
        // empty-state card below.
        var acButon = Ui.Buton("Aç", "ikincil", "ileri",
            () => SekmeAc("sonuc", Cevir.SayisalMi(secim.SeciliDeger) ? Cevir.Tam(secim.SeciliDeger) : 0));
        govde.Children.Add(Ui.Kart(Ui.Yatay(10, secim, acButon)));

        // An id that no longer exists also yields null, so it shows the same prompt as having no
        // selection.
        var bas = seciliId != 0 ? app.Bul("muayene_basvuru", seciliId) : null;
        if (bas is null)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos(secenekler.Count > 0 ? "Sonucu girilecek başvuruyu seçin." : "Sonuç bekleyen açık başvuru yok.", "sertifika", null)));
            return govde;
        }

        return SonucCiz(app, b, govde, bas, turler);
    }

    private static object HavuzCiz(Uygulama app, SayfaBaglami b, Yigin govde, OrderedDictionary<long, Kayit> turler)
    {
        // The pool is recomputed on every draw, so exclusions reflect applications opened since
        // the last view.
        var gruplar = Havuz(app, out var hazirServis);
        if (gruplar.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Başvuru havuzu boş: muayeneye hazır, vadesi yaklaşan ya da geçen alet yok (açık başvurudakiler hariç).", "sertifika", null)));
            return govde;
        }

        List<CheckBox> kutular = [];
        var aletSayisi = 0;
        List<UIElement> ciktilar = [];
        foreach (var (anahtar, liste) in gruplar)
        {
            var parca = anahtar.Split('|');
            var kurum = parca[0];
            var il = parca[1];
            var ilce = parca[2];
            decimal toplam = 0;
            List<object?[]> hucreler = [];
            foreach (var alet in liste)
            {
                var tur = turler.GetValueOrDefault(alet.Tam("alet_turu_id"));
                toplam += tur?.Ondalik("muayene_harci") ?? 0;
                var hazir = hazirServis.GetValueOrDefault(alet.Id);
                var oncelik = alet.Metin("muayene_durumu");
                // Pre-checked when the instrument is post-repair or overdue, or has a ready
                // service record; upcoming and rejected instruments start unchecked.
                var bekleyen = oncelik is "tamir_sonrasi" or "gecikmis" || hazir is not null;
                // The instrument id is stored in Tag and read back as a long when the button
                // collects the selection.
                CheckBox cb = new()
                {
                    IsChecked = bekleyen, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = alet.Id,
                };
                kutular.Add(cb);
                StackPanel vade = new();
                var rozet = DvArayuz.MuayeneRozeti(oncelik);
                if (rozet is FrameworkElement fe)
                {
                    fe.HorizontalAlignment = HorizontalAlignment.Left;
                }

                vade.Children.Add(rozet);
                // The application deadline is shown in the danger colour only for post-repair
                // instruments that have one.
                if (oncelik == "tamir_sonrasi" && !Cevir.Bos(alet["basvuru_son_tarih"]))
                {
                    var sonGun = Ui.Yazi("başvuru son gün " + Tr.TarihBicim(alet["basvuru_son_tarih"]), false, 11.5, false, false);
                    sonGun.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                    vade.Children.Add(sonGun);
                }
                var aletId = alet.Id;
                UIElement servisHucresi = hazir is null
                    ? Ui.Yazi("—", true, 13, false, true)
                    : Ui.Baglanti(hazir.Metin("servis_no"), () => Gezgin.Ac("servis_kaydi", hazir.Tam("id")));
                hucreler.Add([cb,
                    Ui.Baglanti(alet.Metin("alet_no"), () => Gezgin.Ac("olcu_aleti", aletId)),
                    app.GorunumAdi("musteri", alet.Tam("musteri_id")),
                    Ui.IkiSatir(tur?.Metin("ad") ?? "—", $"{alet.Metin("marka")} {alet.Metin("model")}".Trim() + $" · SN {alet.Metin("seri_no")}"),
                    vade,
                    Cevir.Bos(alet["sonraki_muayene_tarihi"]) ? "—" : Tr.TarihBicim(alet["sonraki_muayene_tarihi"]),
                    servisHucresi,
                    Tr.ParaBicim(tur?.Ondalik("muayene_harci") ?? 0, "₺")]);
            }

            // Groups are counted in full, whether or not their boxes are checked, for the summary
            // banner.
            aletSayisi += liste.Count;

            // The title leaves out the province when it is "—", but always shows the district
            // part, which may itself be "—".
            var baslik = $"{Dv.Kurum.GetValueOrDefault(kurum, kurum)} — {(il != "—" ? il + " / " : "")}{ilce}";
            var tablo = Ui.Tablo(
                [
                    new TabloSutunu("", false, "34", 0, false),
                    new TabloSutunu("Alet", false, "Auto", 0, false),
                    new TabloSutunu("Müşteri", false, "1.4*", 0, false),
                    new TabloSutunu("Tür", false, "2*", 0, false),
                    new TabloSutunu("Durum", false, "Auto", 0, false),
                    new TabloSutunu("Vade", false, "Auto", 0, false),
                    new TabloSutunu("Hazır servis", false, "Auto", 0, false),
                    new TabloSutunu("Harç", true, "Auto", 0, false)],
                hucreler,
                new object?[] { null, null, null, null, null, null, DvArayuz.Kalin($"{liste.Count.ToString(Inv)} alet"), DvArayuz.Kalin(Tr.ParaBicim(toplam, "₺")) },
                null, "Kayıt bulunamadı.", true, null, true);
            ciktilar.Add(Ui.Kart(tablo, baslik));
        }

        govde.Children.Add(Ui.Uyari(
            $"Havuzda {aletSayisi} alet var. Mühür kıran ayar / tamir sonrası bekleyenler, vadesi geçenler ve muayeneye hazır servis kaydı olanlar işaretli gelir. Her kurum + ilçe grubu için ayrı başvuru açılır; aynı alet iki açık başvuruda olamaz.",
            "bilgi", null));
        foreach (var kart in ciktilar)
        {
            govde.Children.Add(kart);
        }

        // The handler uses the gruplar and hazirServis captured from this draw, so applications
        // are built from the pool as displayed, not from a fresh query.
        var hazirlaButon = Ui.Buton("Seçili aletlerle başvuru hazırla", "ana", "sertifika", () =>
        {
            HashSet<long> secili = kutular.Where(x => x.IsChecked == true).Select(x => (long)x.Tag!).ToHashSet();
            List<long> olusan = [];
            // When Dene reports failure, the handler stops without any notice, so no success
            // message or navigation follows a failed creation.
            if (!DvArayuz.Dene(app, () => olusan = BasvuruOlustur(app, gruplar, hazirServis, secili)))
            {
                return;
            }

            if (olusan.Count == 0)
            {
                app.Bildir("uyari", "Başvuru için en az bir alet seçin.");
                return;
            }

            KayitIslemleri.Duyur("muayene_basvuru", 0);
            KayitIslemleri.Duyur("olcu_aleti", 0);
            app.Bildir("basari", $"{olusan.Count} başvuru hazırlandı (kurum ve ilçe başına bir başvuru). Dilekçe ve alet listesini yazdırıp kuruma iletin, sonra durumu \"Başvuruldu\" yapın.");
            // A single new application is opened directly; several are shown as a list filtered to
            // hazirlaniyor.
            if (olusan.Count == 1)
            {
                Gezgin.Ac("muayene_basvuru", olusan[0]);
                return;
            }

            Gezgin.Liste("muayene_basvuru", new { durum = "hazirlaniyor" });
        });
        hazirlaButon.HorizontalAlignment = HorizontalAlignment.Left;
        // The button is added only for users with write permission on muayene_basvuru; everyone
        // else sees a read-only pool.
        if (app.Kimlik.Izin("muayene_basvuru", "yaz"))
        {
            govde.Children.Add(hazirlaButon);
        }

        return new SayfaIcerigi(govde);
    }

    private static object SonucCiz(Uygulama app, SayfaBaglami b, Yigin govde, Kayit bas, OrderedDictionary<long, Kayit> turler)
    {
        var basvuruId = bas.Id;
        var ozet = Tr.ParaBicim(bas["harc_toplam"], "₺") +
                   (!Cevir.Bos(bas["dekont_no"]) ? $" · dekont {bas.Metin("dekont_no")}" : "");
        Yigin ust = Ui.Dikey(12, Ui.TanimListesi(
            ("Başvuru", Ui.Yatay(8, Ui.Baglanti(bas.Metin("basvuru_no"), () => Gezgin.Ac("muayene_basvuru", basvuruId)),
                Ui.SecimRozeti(app, "muayene_basvuru", "durum", bas["durum"]))),
            ("Kurum", bas.Metin("kurum_adi")),
            ("Randevu", Cevir.Bos(bas["randevu_tarihi"]) ? "—" : Tr.TarihBicim(bas["randevu_tarihi"])),
            ("Harç", ozet)),
        Ui.Yatay(8,
            Ui.Buton("Dilekçe ve alet listesi", "hayalet", "yazdir", () => Gezgin.Yazdir("muayene_basvuru", basvuruId, "basvuru-dilekcesi")),
            Ui.Buton("Alet listesi (Excel)", "hayalet", "indir", () => AletListesi(app, basvuruId))));
        govde.Children.Add(Ui.Kart(ust, "Başvuru"));

        var randevu = bas.Metin("randevu_tarihi");
        // The inspection date defaults to the appointment date, or today when no appointment is
        // set.
        TarihAlani tarihGirdi = Ui.Tarih("Muayene tarihi", Cevir.Tarih(randevu.Length > 0 ? randevu : Tr.Bugun()));
        tarihGirdi.Width = 200;
        tarihGirdi.HorizontalAlignment = HorizontalAlignment.Left;
        var yilVarsayilani = Saat.Simdi.Year;
        // Result options come from the basvuru_kalem field definition; if that field is not
        // defined, the dropdown is empty.
        var seceneklerKayit = app.Varlik("basvuru_kalem").Alan("sonuc")?.Secenekler ?? new OrderedDictionary<string, string>();
        List<(long KalemId, SecimAlani Sonuc, MetinAlani Yil, MetinAlani No, MetinAlani Ret)> girdiler = [];
        List<object?[]> satirlar = [];
        foreach (var kalem in app.Kalemler("muayene_basvuru", basvuruId))
        {
            var alet = app.Bul("olcu_aleti", kalem.Tam("olcu_aleti_id"));
            // Pending or empty results are preset to uygun, so submitting without changes marks
            // every such item as passed.
            var mevcut = kalem.Metin("sonuc") is "bekliyor" or "" ? "uygun" : kalem.Metin("sonuc");
            SecimAlani sonuc = Ui.Secim(null,
                seceneklerKayit.Select(x => new SecimOgesi(x.Key, x.Value, null, null)), mevcut);
            sonuc.MinWidth = 170;
            // An empty stamp year defaults to the current year.
            MetinAlani yil = Ui.Metin(null, Cevir.Bos(kalem["damga_yili"]) ? yilVarsayilani.ToString(Inv) : kalem.Metin("damga_yili"));
            yil.Width = 72;
            MetinAlani no = Ui.Metin(null, kalem.Metin("damga_no"));
            no.Width = 110;
            MetinAlani ret = Ui.Metin(null, kalem.Metin("ret_nedeni"), "yalnız retlerde");
            ret.MinWidth = 150;
            girdiler.Add((kalem.Id, sonuc, yil, no, ret));
            // The id is copied so the link lambda can use it; it is 0 when the instrument record
            // is missing.
            var aid = alet?.Id ?? 0;
            satirlar.Add([
                alet is null ? "—" : Ui.Dikey(0, Ui.Baglanti(alet.Metin("alet_no"), () => Gezgin.Ac("olcu_aleti", aid)), Ui.Yazi($"SN {alet.Metin("seri_no")}", true, 11.5, false, false)),
                alet is not null ? app.GorunumAdi("musteri", alet.Tam("musteri_id")) : "—",
                turler.GetValueOrDefault(alet?.Tam("alet_turu_id") ?? 0)?.Metin("ad") ?? "—",
                sonuc,
                yil,
                no,
                ret]);
        }

        var tablo = Ui.Tablo(
            [
                new TabloSutunu("Alet", false, "Auto", 0, false),
                new TabloSutunu("Müşteri", false, "1.3*", 0, false),
                new TabloSutunu("Tür", false, "1.2*", 0, false),
                new TabloSutunu("Sonuç", false, "Auto", 0, false),
                new TabloSutunu("Damga yılı", false, "Auto", 0, false),
                new TabloSutunu("Damga no", false, "Auto", 0, false),
                new TabloSutunu("Ret nedeni", false, "1.4*", 0, false)],
            satirlar, null, null, "Başvuruda alet yok.", true, null, true);

        var isleButon = Ui.Buton("Sonuçları işle", "ana", "onay", () =>
        {
            // The date is formatted as invariant yyyy-MM-dd because SonuclariIsle takes the year
            // from its first four characters.
            var tarih = tarihGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? Tr.Bugun();
            // An item with no selected result is sent as bekliyor.
            var sozluk = girdiler.ToDictionary(g => g.KalemId,
                g => new SonucGirdisi(g.Sonuc.SeciliDeger ?? "bekliyor", g.Yil.Deger, g.No.Deger, g.Ret.Deger));
            var mesaj = "";
            if (!DvArayuz.Dene(app, () => mesaj = SonuclariIsle(app, basvuruId, tarih, sozluk)))
            {
                return;
            }

            KayitIslemleri.Duyur("muayene_basvuru", basvuruId);
            KayitIslemleri.Duyur("olcu_aleti", 0);
            KayitIslemleri.Duyur("is_emri", 0);
            app.Bildir("basari", mesaj);
            Gezgin.Ac("muayene_basvuru", basvuruId);
        });
        // The process button appears in the card header only for users with write permission.
        UIElement? ustDugme = app.Kimlik.Izin("muayene_basvuru", "yaz") ? isleButon : null;
        govde.Children.Add(Ui.Kart(Ui.Dikey(12, tarihGirdi, tablo), "Muayene sonuçları", ustDugme));
        govde.Children.Add(Ui.Ipucu("Bekleyen kalemler \"Uygun — damgalandı\" önerilir; yalnızca reddedilenleri değiştirin. Uygun aletin son muayene tarihi ve damga yılı yazılır, sonraki muayene alet türünün periyoduna göre yenilenir. Reddedilen alet \"Arızalı\" olur ve ret nedenini içeren acil tamir iş emri açılır."));
        return new SayfaIcerigi(govde);
    }

    /// <summary>
    /// Exports one row per line item, numbered from 1. A missing instrument or customer leaves
    /// empty cells rather than skipping the row.
    /// </summary>
    public static void AletListesi(Uygulama app, long basvuruId)
    {
        var bas = app.Bul("muayene_basvuru", basvuruId);
        if (bas is null)
        {
            app.Bildir("hata", "Başvuru bulunamadı.");
            return;
        }

        var turler = Dv.AletTurleri(app);
        string[] basliklar =
        [
            "Sıra", "Müşteri", "Adres", "İlçe", "Alet türü", "Marka / model", "Seri no", "Max", "e", "Sınıf", "Mühür no",
            "Son damga yılı", "Muayene türü", "Harç", "Sonuç",
        ];
        List<IReadOnlyList<object?>> satirlar = [];
        var sira = 0;
        foreach (var kalem in app.Kalemler("muayene_basvuru", basvuruId))
        {
            var alet = app.Bul("olcu_aleti", kalem.Tam("olcu_aleti_id"));
            var musteri = alet is null ? null : app.Bul("musteri", alet.Tam("musteri_id"));
            satirlar.Add(new object?[]
            {
                ++sira,
                musteri?.Metin("unvan") ?? "",
                musteri?.Metin("adres") ?? "",
                alet?.Metin("ilce") ?? "",
                turler.GetValueOrDefault(alet?.Tam("alet_turu_id") ?? 0)?.Metin("ad") ?? "",
                ((alet?.Metin("marka") ?? "") + " " + (alet?.Metin("model") ?? "")).Trim(),
                alet?.Metin("seri_no") ?? "",
                (Tr.SayiKisa(alet?["max_kapasite"], 4) + " " + (alet is null ? "" : app.Goster("olcu_aleti", "birim", alet["birim"]))).Trim(),
                Tr.SayiKisa(alet?["e_degeri"], 4),
                Dv.Sinif.GetValueOrDefault(alet?.Metin("dogruluk_sinifi") ?? "", ""),
                alet?.Metin("mevcut_muhur_no") ?? "",
                alet?.Metin("son_damga_yili") ?? "",
                app.Goster("basvuru_kalem", "muayene_turu", kalem["muayene_turu"]),
                kalem.Ondalik("harc").ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")),
                app.Goster("basvuru_kalem", "sonuc", kalem["sonuc"]),
            });
        }

        // The '/' in the application number is replaced with '-' because a slash cannot appear in
        // a file name.
        DisaAktar.Tablo(app, $"{bas.Metin("basvuru_no").Replace('/', '-')}-alet-listesi", "Alet listesi", basliklar, satirlar);
    }
}
