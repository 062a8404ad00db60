/*
 * Builds the due-date radar page. It reads filter values from the page context and passes them to
 * Dv.Radar, which returns customers grouped with the instruments whose next inspection falls in
 * the window. The page then shows a filter bar, summary figures, a per-customer table and a
 * conversion funnel. Every filter change rewrites the context parameters and calls Yenile, so each
 * change redraws the page through Ciz. When v is "teklif" and id is nonzero, Ciz returns only the
 * single-quote WhatsApp view built by TeklifGonder. The WhatsApp actions save a hatirlatma record
 * first and open the link only if that save succeeded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace DamgaVakti;

/// <summary>Vade radarı: seçilen dönemde muayenesi dolacak aletler müşteri bazında, beklenen ciroyla; dönüşüm hunisi;
/// toplu teklif ve müşteriye WhatsApp hatırlatma.</summary>
public static class VadeRadariSayfasi {
    /// <summary>
    /// Returns 0 for a missing or non-numeric value, for example "abc" → 0. Callers read 0 as "no
    /// filter" or "no id".
    /// </summary>
    private static long SayiParam(SayfaBaglami b, string ad) {
        string deger = Dv.Metin(b.Al(ad));
        return Cevir.SayisalMi(deger) ? Cevir.Tam(deger) : 0;
    }

    /// <summary>
    /// Builds the page from the current context parameters. It runs again in full each time
    /// b.Yenile is called.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b) {
        string v = Dv.Metin(b.Al("v"));
        long musteri = SayiParam(b, "id");
        bool para = Dv.ParaGorur(app);
        // Quote mode is checked before any filter is read, so none of the radar data is computed
        // in that mode.
        if (v == "teklif" && musteri != 0) return TeklifGonder(app, b, musteri);

        string bugun =  Tr.Bugun();
        // The default window runs from today to today plus 90 days. Dates stay strings, and the
        // ordinal comparisons below rely on a sortable format such as the yyyy-MM-dd that the
        // filter button writes.
        var bas = Alan.TarihCoz(Dv.Metin(b.Al("bas"))) ?? bugun;
        var bit = Alan.TarihCoz(Dv.Metin(b.Al("bit"))) ?? Tr.TarihEkle(bugun, 90);
        // A reversed range is swapped rather than rejected, so a start date after the end date
        // still gives a valid window.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        string? gecikmisParam = b.Al("gecikmis");
        // If the parameter is absent, overdue instruments are included, as on the first visit.
        // Once Süz has written "0", they are excluded.
        bool gecikmis = gecikmisParam == null || Dv.Metin(gecikmisParam) == "1";
        var f = new Dv.RadarSuzgeci {
            Bas = bas,
            Bit = bit,
            Gecikmis = gecikmis,
            AletTuru = SayiParam(b, "tur"),
            MusteriTuru = Dv.Metin(b.Al("mt")),
            Ilce = Dv.Metin(b.Al("ilce")),
            Musteri = v == "musteri" ? musteri : SayiParam(b, "musteri"),
        };
        // Result is an ordered dictionary keyed by customer id. The table, export, bulk offer and
        // summary all read this same snapshot.
        var gruplar = Dv.Radar(app, f);

        var icerik = Ui.Dikey(16, Ui.Kart(DvArayuz.Serit(app), "Önümüzdeki 12 ayın vade şeridi"));

        // Filtreler
        var basGirdi = Ui.Tarih(null, Cevir.Tarih(bas));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, Cevir.Tarih(bit));
        bitGirdi.Width = 150;
        var gecikmisKutu = Ui.OnayKutusu("Gecikmişler dahil", gecikmis);
        var turSecim = Ui.Secim(null,
            Dv.AletTurleri(app).Select(x => new SecimOgesi(x.Key.ToString(CultureInfo.InvariantCulture), x.Value.Metin("ad"))),
            f.AletTuru == 0 ? null : f.AletTuru.ToString(CultureInfo.InvariantCulture), "Tüm alet türleri");
        turSecim.Width = 220;
        var mtSecim = Ui.Secim(null,
            (app.Varlik("musteri").Alan("musteri_turu")?.Secenekler ?? Dv.MusteriTuru).Select(x => new SecimOgesi(x.Key, x.Value)),
            f.MusteriTuru.Length > 0 ? f.MusteriTuru : null, "Tüm müşteri türleri");
        mtSecim.Width = 200;
        // The district choices come from distinct non-empty values in the instrument table, not
        // the customer table.
        var ilceleri = app.Db.Kolon("SELECT DISTINCT `ilce` FROM `olcu_aleti` WHERE `ilce` IS NOT NULL AND `ilce` <> '' ORDER BY `ilce`").Select(Cevir.Metin).ToList();
        var ilceSecim = Ui.Secim(null, ilceleri.Select(x => new SecimOgesi(x, x)),
            f.Ilce.Length > 0 ? f.Ilce : null, "Tüm ilçeler");
        ilceSecim.Width = 170;
        // Empty date pickers fall back to the window currently shown, so clearing a picker does
        // not reset the range.
        var suzButonu = Ui.Buton("Süz", icon: "filtre", stil: "ikincil", tikla: () => {
            string yBas = basGirdi.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? bas;
            string yBit = bitGirdi.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? bit;
            // Clearing first makes a filter set back to "all" drop out entirely. It also removes v
            // and id, so a single-customer view survives only through the "musteri" parameter
            // written below.
            b.Parametreler.Clear();
            b.Parametreler["bas"] = yBas;
            b.Parametreler["bit"] = yBit;
            b.Parametreler["gecikmis"] = gecikmisKutu.Deger ? "1" : "0";
            if (turSecim.SeciliDeger is { } tur && tur.Length > 0) b.Parametreler["tur"] = tur;
            if (mtSecim.SeciliDeger is { } mt && mt.Length > 0) b.Parametreler["mt"] = mt;
            if (ilceSecim.SeciliDeger is { } ilce && ilce.Length > 0) b.Parametreler["ilce"] = ilce;
            if (f.Musteri != 0) b.Parametreler["musteri"] = f.Musteri.ToString(CultureInfo.InvariantCulture);
            b.Yenile();
        });
        var vadeYazi = Ui.Yazi("Vade", kalin: true, boyut: 13);
        var filtreSatiri = new WrapPanel();
        // Every filter control gets the same spacing and vertical centring before it is added to
        // the wrapping row.
        foreach (var oge in new UIElement[] { vadeYazi, basGirdi, bitGirdi, gecikmisKutu, turSecim, mtSecim, ilceSecim, suzButonu }) {
            if (oge is FrameworkElement ogeFe) {
                ogeFe.Margin = new Thickness(0, 4, 10, 4);
                ogeFe.VerticalAlignment = VerticalAlignment.Center;
            }
            filtreSatiri.Children.Add(oge);
        }
        icerik.Children.Add(Ui.Kart(filtreSatiri));

        // "Tümünü göster" keeps only the window and overdue flag. It also drops any type,
        // customer-type and district filters.
        if (f.Musteri != 0) icerik.Children.Add(Ui.Kart(Ui.Yatay(10,
            Ui.Yazi("Yalnızca bir müşterinin aletleri gösteriliyor: " + app.GorunumAdi("musteri", f.Musteri), boyut: 13),
            Ui.Baglanti("Tümünü göster", () => { b.Parametreler.Clear(); b.Parametreler["bas"] = bas; b.Parametreler["bit"] = bit; b.Parametreler["gecikmis"] = gecikmis ? "1" : "0"; b.Yenile(); }))));

        // Özet
        int aletSayisi = gruplar.Values.Sum(g => g.Aletler.Count), gecikmisSayisi = gruplar.Values.Sum(g => g.Aletler.Count(a => string.CompareOrdinal(a.Metin("sonraki_muayene_tarihi"), bugun) < 0));
        var ozet = new List<UIElement> {
            Ui.Istatistik("Müşteri", gruplar.Count.ToString(CultureInfo.InvariantCulture), "kullanicilar", "mavi"),
            Ui.Istatistik("Alet", aletSayisi.ToString(CultureInfo.InvariantCulture), "terazi", "turuncu"),
            Ui.Istatistik("Gecikmiş", gecikmisSayisi.ToString(CultureInfo.InvariantCulture), "uyari", gecikmisSayisi > 0 ? "kirmizi" : "yesil"),
        };
        // The expected revenue tile appears only when Dv.ParaGorur allows this user to see money.
        // The table column and the export follow the same flag.
        if (para) ozet.Add(Ui.Istatistik("Beklenen ciro", Tr.ParaBicim(gruplar.Values.Sum(g => g.Ciro), "₺"), "para", "yesil", "KDV hariç, alet türü servis ücretinden"));
        icerik.Children.Add(Ui.DengeliIzgara(ozet, ozet.Count));

        // Müşteri bazında tablo
        var aktarButon = Ui.Buton("Excel / CSV", icon: "indir", stil: "hayalet", tikla: () => Liste(app, gruplar, para, bas, bit), ipucu: "SMS / e-posta / mektup birleştirme için liste (ticari ileti izni sütunuyla)");
        if (gruplar.Count == 0) {
            icerik.Children.Add(Ui.Kart(Ui.Bos("Bu filtrede vadesi gelen alet yok.", "takvim")));
        } else {
            // Son hatırlatma ve açık teklifler kart başına değil, bir kez okunur
            var sonHatirlat = app.Db.Satirlar("SELECT h.* FROM `hatirlatma` h WHERE h.`id` IN (SELECT MAX(`id`) FROM `hatirlatma` GROUP BY `musteri_id`)")
                .ToDictionary(k => k.Tam("musteri_id"), k => k);
            var acikTeklif = new Dictionary<long, Kayit>();
            // The quotes are read newest first by tarih, and TryAdd keeps the first one per
            // customer. Each customer therefore shows its most recent draft or sent quote.
            foreach (var t in app.Listele("teklif", new Kosul { ["durum"] = new[] { "taslak", "gonderildi" } }, "tarih DESC")) acikTeklif.TryAdd(t.Tam("musteri_id"), t);
            var secimler = new List<CheckBox>();
            var satirlar = new List<object?[]>();
            foreach (var (mid, g) in gruplar) {
                var m = g.Musteri;
                // The first instrument of the group is shown as the nearest due date. This expects
                // Dv.Radar to return each group in due-date order and never empty. A negative day
                // difference means the date has passed.
                var ilk = g.Aletler[0];
                long gun = Tr.GunFarki(bugun, ilk["sonraki_muayene_tarihi"]);
                // Tag carries the customer id, which the bulk offer button reads back from the
                // checked boxes.
                var sec = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = mid };
                secimler.Add(sec);
                var aletHucresi = new StackPanel { Children = { DvArayuz.Kalin(g.Aletler.Count.ToString(CultureInfo.InvariantCulture)) } };
                // At most four instrument links are listed. For example, with 7 instruments the
                // cell shows 4 links and "+3 alet".
                foreach (var a in g.Aletler.Take(4)) { long aid = a.Id; aletHucresi.Children.Add(Ui.Yatay(6, Ui.Baglanti(a.Metin("alet_no"), () => Gezgin.Ac("olcu_aleti", aid)), DvArayuz.MuayeneRozeti(a.Metin("muayene_durumu")))); }
                if (g.Aletler.Count > 4) aletHucresi.Children.Add(Ui.Yazi("+" + (g.Aletler.Count - 4).ToString(CultureInfo.InvariantCulture) + " alet", true, 11.5, false, true));
                var son = sonHatirlat.GetValueOrDefault(mid); var acik = acikTeklif.GetValueOrDefault(mid);
                // A refusal outranks everything else. A merchant customer or explicit consent
                // counts as permitted, and anything else shows "onay yok". Liste and TeklifGonder
                // use the same precedence.
                var iletiRozet = !Cevir.Bos(m["ticari_ileti_ret"]) ? Ui.Rozet("ret", "kirmizi", true) : (!Cevir.Bos(m["tacir_mi"]) || !Cevir.Bos(m["ticari_ileti_onay"])) ? Ui.Rozet("izinli", "yesil", true) : Ui.Rozet("onay yok", "sari", true);
                // Falls back to the ordinary phone number when no WhatsApp number is stored; the
                // export and send methods do the same.
                string wa = m.Metin("whatsapp"); if (wa.Length == 0) wa = m.Metin("telefon");
                string ilce = m.Metin("ilce");
                UIElement sonHucre;
                if (son != null) {
                    var sonRozet = Ui.SecimRozeti(app, "hatirlatma", "sonuc", son["sonuc"]);
                    if (sonRozet is FrameworkElement sonFe) sonFe.HorizontalAlignment = HorizontalAlignment.Left;
                    sonHucre = new StackPanel { Children = { Ui.Yazi(Tr.TarihBicim(son["gonderim_zamani"]), boyut: 13), sonRozet } };
                } else {
                    sonHucre = Ui.Yazi("temas yok", muted: true, boyut: 13);
                }
                UIElement acikHucre;
                if (acik != null) {
                    long tid = acik.Id;
                    var acikRozet = Ui.SecimRozeti(app, "teklif", "durum", acik["durum"]);
                    if (acikRozet is FrameworkElement acikFe) acikFe.HorizontalAlignment = HorizontalAlignment.Left;
                    acikHucre = new StackPanel { Children = { Ui.Baglanti(acik.Metin("teklif_no"), () => Gezgin.Ac("teklif", tid)), acikRozet } };
                } else {
                    acikHucre = Ui.Yazi("—", true, 13, false, true);
                }
                satirlar.Add(new object?[] {
                    sec,
                    Ui.Dikey(2, Ui.Baglanti(m.Metin("unvan"), () => Gezgin.Ac("musteri", mid)), Ui.Yazi(app.Goster("musteri", "musteri_turu", m["musteri_turu"]) + " · " + (ilce.Length > 0 ? ilce : "—"), true, 11.5, false, true)),
                    aletHucresi,
                    Ui.IkiSatir(Tr.TarihBicim(ilk["sonraki_muayene_tarihi"]), gun >= 0 ? gun.ToString(CultureInfo.InvariantCulture) + " gün kaldı" : Math.Abs(gun).ToString(CultureInfo.InvariantCulture) + " gün geçti", renkAnahtari: gun < 0 ? "DangerBrush" : null),
                    para ? Tr.ParaBicim(g.Ciro, "₺") : "—",
                    sonHucre,
                    acikHucre,
                    iletiRozet,
                    wa.Length > 0 ? Ui.Buton("WhatsApp", icon: "whatsapp", stil: "basari", tikla: () => { if (WaHatirlat(app, f, mid)) b.Yenile(); }, ipucu: "Fiyatsız vade hatırlatması; iletişim kaydı yazılır") : Ui.Yazi("tel yok", muted: true, boyut: 13),
                });
            }
            var tablo = Ui.Tablo(new[] {
                new TabloSutunu("", genislik: "34"), new TabloSutunu("Müşteri", genislik: "1.4*"), new TabloSutunu("Aletler", genislik: "2.1*"),
                new TabloSutunu("En yakın vade"), new TabloSutunu("Beklenen ciro", sağaYaslı: true), new TabloSutunu("Son temas"),
                new TabloSutunu("Açık teklif"), new TabloSutunu("Ticari ileti"), new TabloSutunu("Hatırlat"),
            }, satirlar, altSatir: null, emptyText: "Kayıt bulunamadı.");
            // Checked boxes give customer ids, which map to the instruments listed for them. Ids
            // missing from the groups add nothing.
            var topluTeklif = Ui.Buton("Seçililere toplu teklif", icon: "belge", stil: "ana", tikla: () => {
                var secilen = secimler.Where(x => x.IsChecked == true).Select(x => (long)x.Tag!).ToList();
                var aletler = secilen.SelectMany(x => gruplar.TryGetValue(x, out var g) ? g.Aletler : new List<Kayit>()).ToList();
                if (aletler.Count == 0) { app.Bildir("uyari", "Teklif için en az bir müşteri seçin."); return; }
                var sonuc = (teklifler: new List<long>(), atlanan: 0);
                // The whole bulk creation runs inside one Db.Islem call. If Dene returns false,
                // the handler stops before announcing, notifying or navigating.
                if (!DvArayuz.Dene(app, () => sonuc = app.Db.Islem(() => Dv.TopluTeklif(app, aletler, "vade_radari")))) return;
                KayitIslemleri.Duyur("teklif");
                // Reports how many customers got draft offers and how many instruments were
                // skipped. It then opens the draft offer list for checking.
                app.Bildir(sonuc.teklifler.Count > 0 ? "basari" : "uyari", sonuc.teklifler.Count.ToString() + " müşteri için taslak teklif oluşturuldu" + (sonuc.atlanan > 0 ? $"; açık teklifi olan {sonuc.atlanan} alet atlandı" : "") + ". Kontrol edip gönderin.");
                Gezgin.Liste("teklif", new { durum = "taslak" });
            });
            // Bulk offers need write permission on teklif. The export button is shown either way.
            var topluSatir = app.Kimlik.Izin("teklif", "yaz")
                ? Ui.Yatay(6, topluTeklif, aktarButon)
                : (UIElement)aktarButon;
            icerik.Children.Add(Ui.Kart(tablo, "Müşteri bazında vadeler", topluSatir));
            icerik.Children.Add(Ui.Ipucu("WhatsApp düğmesi ayarlardaki şablonla fiyatsız yasal hatırlatma hazırlar, sizin WhatsApp hesabınızda açar ve iletişim kaydını (7 gün sonrası takip tarihiyle) yazar. Toplu teklif, seçilen müşterilerin listelenen aletleri için alet başına hizmet satırı ve alet türü başına KDV'siz harç satırı içerir; açık teklifte olan aletler atlanır. Fiyat, müşterinin fiyat grubuna göre (bayi / sözleşmeli) seçilir."));
        }

        // Dönüşüm hunisi
        var huni = Dv.Donusum(app, Tr.TarihEkle(bugun, -180), bugun);
        icerik.Children.Add(Ui.Kart(DvArayuz.Huni(huni, para), "Dönüşüm hunisi — son 180 günde vadesi gelen aletler",
            Ui.Buton("Ayrıntılı rapor", icon: "grafik", stil: "hayalet", tikla: () => Gezgin.Rapor("donusum"))));

        // Wraps the content for the page host and adds a shortcut to the application desk page.
        return new SayfaIcerigi(icerik) { Aksiyonlar = { Ui.Buton("Başvuru masası", icon: "sertifika", stil: "hayalet", tikla: () => Gezgin.Sayfa("basvuru-masasi")) } };
    }

    /// <summary>Müşteriye WhatsApp vade hatırlatması: hatırlatma kaydını yazar ve bağlantıyı açar. False → hata bildirildi.</summary>
    public static bool WaHatirlat(Uygulama app, Dv.RadarSuzgeci f, long mid) {
        // Recomputes the radar with the same filter instead of reusing the drawn table. A customer
        // who no longer matches gets a warning, and nothing is saved.
        if (!Dv.Radar(app, f).TryGetValue(mid, out var g)) { app.Bildir("uyari", "Müşteri bu filtrede bulunamadı."); return false; }
        var m = g.Musteri;
        string mesaj = Dv.WaMesaj(app, m, g.Aletler);
        string wa = m.Metin("whatsapp"); if (wa.Length == 0) wa = m.Metin("telefon");
        // A null link means no usable number. The error names the customer, and no record is
        // written.
        if (Dv.WaLink(wa, mesaj) is not { } link) { app.Bildir("hata", m.Metin("unvan") + ": WhatsApp / telefon numarası yok."); return false; }

        if (!DvArayuz.Dene(app, () => app.Kaydet("hatirlatma", new Kayit {
            ["musteri_id"] = mid,
            ["tur"] = Dv.HatirlatmaTuru(g.Aletler[0].MetinVeyaNull("sonraki_muayene_tarihi")),
            ["ileti_niteligi"] = "bilgilendirme",
            ["kanal"] = "whatsapp",
            ["sonuc"] = "gonderildi",
            ["mesaj_metni"] = mesaj,
            ["aletler"] = Tr.Kisalt(string.Join(", ", g.Aletler.Select(a => a.Metin("alet_no") + " (" + Tr.TarihBicim(a["sonraki_muayene_tarihi"]) + ")")), 990),
            ["takip_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 7),
        }, null, null, KaydetSecenek.SessizSecenek))) return false;
        // The announcement and opening the link both come after a successful save, so a failed
        // save opens nothing.
        KayitIslemleri.Duyur("hatirlatma");
        Ileti.Baglanti(link);
        return true;
    }

    /// <summary>Radar gruplarından SMS / e-posta / mektup birleştirme için Excel/CSV listesi (ticari ileti izni sütunuyla).</summary>
    public static void Liste(Uygulama app, OrderedDictionary<long, Dv.RadarGrubu> gruplar, bool para, string bas, string bit) {
        // Twelve headers. Each row below must supply values in exactly this order.
        string[] basliklar = { "Müşteri", "Müşteri türü", "Yetkili", "Telefon", "WhatsApp", "E-posta", "İlçe", "Alet sayısı", "En yakın vade", "Ticari ileti", "Tercih edilen kanal", "Beklenen ciro" };
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var g in gruplar.Values) {
            var m = g.Musteri;
            string ticari = !Cevir.Bos(m["ticari_ileti_ret"]) ? "Reddetti" : (!Cevir.Bos(m["tacir_mi"]) || !Cevir.Bos(m["ticari_ileti_onay"])) ? "Gönderilebilir" : "Onay yok";
            satirlar.Add(new object?[] { m.Metin("unvan"), app.Goster("musteri", "musteri_turu", m["musteri_turu"]), m.Metin("yetkili_kisi"),
                m.Metin("telefon"), m.Metin("whatsapp"), m.Metin("eposta"), m.Metin("ilce"), g.Aletler.Count, Tr.TarihBicim(g.Aletler[0]["sonraki_muayene_tarihi"]),
                ticari, app.Goster("musteri", "hatirlatma_kanali", m["hatirlatma_kanali"]), para ? Dv.Yuvarla(g.Ciro, 2).ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")) : "" });
        }
        // An empty result gives an information notice instead of an empty file.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Bu filtrede listelenecek müşteri yok."); return; }
        // The file name includes the date window, e.g. "vade-radari-" + bas + "-" + bit.
        DisaAktar.Tablo(app, "vade-radari-" + bas + "-" + bit, "Vade radarı", basliklar, satirlar);
    }

    /// <summary>
    /// Shows a preview of the quote message and a send button. A missing quote or customer yields
    /// only an empty-state card, not a full page.
    /// </summary>
    private static object TeklifGonder(Uygulama app, SayfaBaglami b, long id) {
        var t = app.Bul("teklif", id);
        var m = t == null ? null : app.Bul("musteri", t.Tam("musteri_id"));
        if (t == null || m == null) return Ui.Kart(Ui.Bos("Teklif bulunamadı.", "belge"));
        string wa = m.Metin("whatsapp"); if (wa.Length == 0) wa = m.Metin("telefon");
        string mesaj = TeklifMesaji(app, t, m);
        var link = Dv.WaLink(wa, mesaj);
        long tid = t.Id;
        var icerik = Ui.Dikey(16);
        // These warnings only inform the user. The send button below still depends only on whether
        // a link could be built.
        if (!Cevir.Bos(m["ticari_ileti_ret"]))
            icerik.Children.Add(Ui.Uyari("Müşteri ticari ileti almayı reddetmiş: teklif içeren mesaj gönderilemez (kayıt engellenir).", "hata"));
        else if (Cevir.Bos(m["tacir_mi"]) && Cevir.Bos(m["ticari_ileti_onay"]))
            icerik.Children.Add(Ui.Uyari("Gerçek kişi müşteriden ticari ileti onayı yok: teklif içeren mesaj gönderilemez (kayıt engellenir).", "uyari"));
        var mesajKart = new Border { Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(10), Child = Ui.Yazi(mesaj, false, 13, false, true) };
        mesajKart.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        string telForm = Tr.TelefonBicim(wa);
        var kart = Ui.Dikey(14,
            Ui.TanimListesi(("Teklif", Ui.Yatay(8, Ui.Baglanti(t.Metin("teklif_no"), () => Gezgin.Ac("teklif", tid)), Ui.SecimRozeti(app, "teklif", "durum", t["durum"]))),
                ("Müşteri", m.Metin("unvan")), ("WhatsApp", telForm.Length > 0 ? telForm : "—"), ("Tutar", Tr.ParaBicim(t["genel_toplam"], "₺"))),
            mesajKart);
        // Without a number there is no button, just a warning. The actual send and record happen
        // in TeklifWhatsApp when the button is clicked.
        if (link != null) {
            var acButonu = Ui.Buton("WhatsApp'ı aç ve iletişim kaydı yaz", icon: "whatsapp", stil: "basari", tikla: () => { if (TeklifWhatsApp(app, tid)) b.Yenile(); });
            acButonu.HorizontalAlignment = HorizontalAlignment.Left;
            kart.Children.Add(acButonu);
        }
        else kart.Children.Add(Ui.Uyari("Müşterinin telefon numarası yok.", "uyari"));
        icerik.Children.Add(Ui.Kart(kart, "Teklifi WhatsApp ile gönder"));
        icerik.Children.Add(Ui.Ipucu("Mesaj sizin WhatsApp hesabınızdan gönderilir (wa.me bağlantısı). Gönderim \"ticari ileti\" olarak kaydedilir, teklif \"Gönderildi\" olur ve 3 gün sonrası için takip tarihi atanır."));
        return new SayfaIcerigi(icerik, "Teklifi WhatsApp ile gönder")
        { Aksiyonlar = { Ui.Buton("Teklife dön", icon: "geri", stil: "hayalet", tikla: () => Gezgin.Ac("teklif", tid)) } };
    }

    /// <summary>
    /// Addresses the contact person, or the company title if none is set. The message ends with the
    /// firm name and phone from settings, and a missing setting contributes an empty string.
    /// </summary>
    public static string TeklifMesaji(Uygulama app, Kayit t, Kayit m) {
        string yetkili = m.Metin("yetkili_kisi");
        return "Sayın " + (yetkili.Length > 0 ? yetkili : m.Metin("unvan")) + ", " + t.Metin("teklif_no") + " numaralı periyodik muayene / servis teklifimizin tutarı KDV dahil " + Tr.ParaBicim(t["genel_toplam"], "₺") + " (geçerlilik: " + Tr.TarihBicim(t["gecerlilik_tarihi"]) + "). Onaylarsanız muayene hazırlığı için randevu planlayalım. " + Cevir.Metin(app.Ayar("firma_adi")) + " " + Cevir.Metin(app.Ayar("firma_telefon"));
    }

    /// <summary>Teklifi WhatsApp mesajı olarak hazırlar (isteğe bağlı bağlantıyı açar); iletişim kaydını 3 gün sonrası
    /// takip tarihiyle yazar ve taslak teklifi Gönderildi yapar.</summary>
    public static bool TeklifWhatsApp(Uygulama app, long teklifId, bool baglantiAc = true) {
        var t = app.Bul("teklif", teklifId);
        var m = t == null ? null : app.Bul("musteri", t.Tam("musteri_id"));
        // A missing quote or customer returns false with no notice, unlike a missing number below.
        if (t == null || m == null) return false;

        string wa = m.Metin("whatsapp"); if (wa.Length == 0) wa = m.Metin("telefon");
        string mesaj = TeklifMesaji(app, t, m);
        if (Dv.WaLink(wa, mesaj) is not { } link) { app.Bildir("hata", "Müşterinin WhatsApp / telefon numarası yok."); return false; }

        // Both writes share one transaction, so the reminder record and the quote status change
        // are saved together or not at all.
        if (!DvArayuz.Dene(app, () => app.Db.Islem(() => {
            app.Kaydet("hatirlatma", new Kayit {
                ["musteri_id"] = m.Id, ["tur"] = "teklif_takip", ["ileti_niteligi"] = "ticari",
                ["kanal"] = "whatsapp", ["sonuc"] = "gonderildi", ["teklif_id"] = t.Id,
                ["mesaj_metni"] = mesaj, ["takip_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 3),
            }, null, null, KaydetSecenek.SessizSecenek);
            // Only a draft becomes "gonderildi" with the channel and time. A quote that is already
            // sent keeps its status but still gets a new reminder record.
            if (t.Metin("durum") == "taslak") app.Kaydet("teklif", new Kayit { ["durum"] = "gonderildi", ["gonderim_kanali"] = "whatsapp", ["gonderim_zamani"] = Tr.Simdi() }, t.Id, null, KaydetSecenek.SessizSecenek);
        }))) return false;
        // The quote is announced by its id so views of that record can update, and reminder
        // listeners are announced separately.
        KayitIslemleri.Duyur("teklif", t.Id);
        KayitIslemleri.Duyur("hatirlatma");
        // Passing false records the send and status change without opening the WhatsApp link.
        if (baglantiAc) Ileti.Baglanti(link);
        return true;
    }
}
