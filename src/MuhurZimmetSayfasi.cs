/*
 * Builds a page that counts seal records (the "muhur" table) by status and lists per-user
 * holdings, and produces a signed handover record as a printable document. Ciz runs the count and
 * per-user queries, adds stat tiles, a holdings table and a summary of the depot's numbers, and
 * adds two forms only when the user has write permission on "muhur". Each form calls a Dv routine
 * inside DvArayuz.Dene, announces the result, clears the page parameters and refreshes.
 * ZimmetFormu writes the last operation into b.Parametreles before refreshing, and Ciz reads them
 * back to show a button that rebuilds the same record through TutanakBelgesi.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace DamgaVakti;

/// <summary>Mühür envanteri ve teknisyen zimmeti: depo girişi (toplu), zimmet / iade / devir (tutanaklı),
/// teknisyen stok özeti ve depodaki aralıkları. Fire, iptal ve kayıp durumları Mühürler listesindeki durum
/// akışından (kullanılanlarla tutarlı/onaylı) geçer.</summary>
public static class MuhurZimmetSayfasi
{
    /// <summary>
    /// Formats counts and ids so their digits don't depend on the user's locale settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the record document without exporting it; Tutanak exports it. A kisi of 0 shows "—"
    /// as technician, and for issue or transfer it filters on zimmetli = 0.
    /// </summary>
    public static BelgeYazici TutanakBelgesi(Uygulama app, string islem, long kisi, string onek, string bas, string bit, IReadOnlyCollection<string>? nolar = null)
    {
        // Maps stored tur codes to display labels; when the field has no options the map is empty,
        // and each row falls back to the raw code.
        var turSecenek = app.Varlik("muhur").Alan("tur")?.Secenekler ?? [];
        // The prefix is trimmed and passed through Tr.TrBuyuk, and the ordinal StartsWith below
        // compares against this form.
        onek = Tr.TrBuyuk(onek.Trim());
        // After a return the seals are back in stock, so the record lists stock seals; for issue
        // and transfer it lists the seals now held by the given technician. When the operation's
        // own numbers are given, only those are listed, so seals it skipped stay off the record.
        var kosul = islem == "iade"
            ? new Kosul { ["durum"] = "depoda" }
            : new Kosul { ["durum"] = "zimmette", ["zimmetli"] = kisi };
        // The range filter needs both bounds to be non-empty and all ASCII digits. "001101" and
        // "001200" qualify. "A1" turns the filter off, so every seal matching kosul (and nolar, if
        // given) is listed.
        bool aralikli = bas.Length > 0 && bit.Length > 0 && bas.All(char.IsAsciiDigit) && bit.All(char.IsAsciiDigit);
        var liste = new List<Kayit>();
        foreach (var m in app.Listele("muhur", kosul, "muhur_no ASC"))
        {
            if (nolar != null && !nolar.Contains(m.Metin("muhur_no"))) continue;
            if (onek.Length > 0 && aralikli)
            {
                string no = m.Metin("muhur_no");
                // The suffix is the part after the prefix; a number shorter than the prefix gives
                // an empty suffix, which the next check skips.
                string son = no.Length < onek.Length ? "" : no[onek.Length..];
                // The bounds don't depend on order: bas "200" and bit "100" give alt 100 and ust
                // 200.
                long alt = Math.Min(Cevir.Tam(bas), Cevir.Tam(bit)), ust = Math.Max(Cevir.Tam(bas), Cevir.Tam(bit));
                if (!no.StartsWith(onek, StringComparison.Ordinal) || son.Length == 0) continue;
                // The suffix and the bounds both go through Cevir.Tam, so they are compared as
                // numbers. With prefix "NS" and bounds 001101–001200, "NS001150" is kept, while
                // "NSX150" is dropped because its suffix has a non-digit.
                if (!son.All(char.IsAsciiDigit) || Cevir.Tam(son) < alt || Cevir.Tam(son) > ust) continue;
            }
            liste.Add(m);
        }
        // Any islem other than "iade" or "devir" gets the issue title.
        string unvan = islem switch { "iade" => "Mühür iade tutanağı", "devir" => "Mühür devir tutanağı", _ => "Mühür zimmet tutanağı" };
        string sorumlu = app.KullaniciAdi(Dv.KullaniciId(app));
        string kisiAdi = kisi != 0 ? app.KullaniciAdi(kisi) : "";
        // The signer roles swap: on a return the technician hands the seals over and the current
        // user receives them; otherwise the current user hands them over.
        string teslimEden = islem == "iade" ? kisiAdi : sorumlu, teslimAlan = islem == "iade" ? sorumlu : kisiAdi;
        // The header shows the "yetki_belge_no" setting, or "—" when that setting is empty.
        var yazici = BelgeServisi.Yazici(app, unvan, "Servis yetki belgesi no: " + (app.SektorAyarMetin("yetki_belge_no", "") is { Length: > 0 } y ? y : "—"), null, Saat.Bugun);
        // The summary is built from the filtered list, so the box and the table below describe the
        // same seals.
        string aralik = Dv.AralikOzeti(liste.Select(m => m.Metin("muhur_no")));
        yazici.Kutu(unvan, k => k.TanimTablosu([
            ("Tarih", Tr.TarihBicim(Tr.Bugun())),
            ("Teknisyen", kisi != 0 ? BelgeBicim.Kacis(kisiAdi) : "—"),
            ("Numara aralıkları", aralik.Length > 0 ? aralik : "—"),
            ("Adet", $"**{liste.Count}**")]));
        // Row cells are the 1-based index, number, type label, parti and a date. The date is
        // zimmet_tarihi, or giris_tarihi when zimmet_tarihi is empty.
        var satirlar = liste.Select((m, i) =>
        {
            string tarih = m.Metin("zimmet_tarihi");
            return (IReadOnlyList<string>)[(i + 1).ToString(Inv), m.Metin("muhur_no"), turSecenek.GetValueOrDefault(m.Metin("tur"), m.Metin("tur")), BelgeBicim.Kacis(m.Metin("parti_no")), Tr.TarihBicim(tarih.Length > 0 ? tarih : m["giris_tarihi"])];
        }).ToList();
        // The placeholder row has five cells to match the five headers.
        if (satirlar.Count == 0) satirlar.Add(["", "Bu aralıkta mühür yok.", "", "", ""]);
        // Only the index column is right-aligned.
        yazici.Tablo(["#", "Mühür no", "Tür", "Parti", "Tarih"], satirlar, sağaYaslı: [0]);
        yazici.Not("Yukarıdaki seri numaralı mühürler sayılarak teslim edilmiş / alınmıştır. Zimmetli mühür yalnızca zimmet sahibi teknisyen tarafından servis kaydıyla kullanılabilir; kayıp, fire ve iptal durumları açıklamalı olarak teknik sorumluya bildirilir.");
        yazici.Imzalar(new Imza("Teslim eden", teslimEden), new Imza("Teslim alan", teslimAlan));
        return yazici;
    }

    /// <summary>
    /// The file name is "muhur-", then the operation, "-tutanagi-" and today's date from Tr.Bugun.
    /// </summary>
    public static void Tutanak(Uygulama app, string islem, long kisi, string onek, string bas, string bit, IReadOnlyCollection<string>? nolar = null) =>
        DisaAktar.Pdf(app, TutanakBelgesi(app, islem, kisi, onek, bas, bit, nolar), "muhur-" + islem + "-tutanagi-" + Tr.Bugun());

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        string bugun = Tr.Bugun();
        var turSecenek = app.Varlik("muhur").Alan("tur")?.Secenekler ?? [];
        var kisiler = Dv.SahaKullanicilari(app);
        bool yaz = app.Kimlik.Izin("muhur", "yaz");
        var govde = Dikey();
        var sonIslem = Dv.Metin(b.Al("son"));

        // These four counts feed the stat tiles.
        long depoda = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'depoda'");
        long zimmetli = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'zimmette'");
        // The 30-day window starts at midnight, 30 days before today.
        string otuzGun = Tr.TarihEkle(bugun, -30) + " 00:00:00";
        long kullanilanOtuz = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'kullanildi' AND `kullanim_tarihi` >= ?", otuzGun);
        long firelenen = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` IN ('fire', 'iptal', 'kayip')");

        // The reprint button appears only when ZimmetFormu stored a processed operation in "son";
        // a refresh after a clear drops it.
        if (sonIslem is "zimmet" or "iade" or "devir")
        {
            // A missing or non-numeric "kisi" becomes 0, so the record shows "—" as technician.
            string kisiMetin = Dv.Metin(b.Al("kisi")); long kisiId = Cevir.SayisalMi(kisiMetin) ? Cevir.Tam(kisiMetin) : 0;
            string onek = Dv.Metin(b.Al("onek")), bas = Dv.Metin(b.Al("bas")), bit = Dv.Metin(b.Al("bit"));
            // The split on '\n' mirrors the join in ZimmetFormu. When the parameter is absent,
            // nolar is null and the record isn't limited to specific numbers.
            var nolar = b.Al("nolar")?.Split('\n');
            var sonSatir = Yatay(10, Buton("Tutanağı yazdır", "ikincil", "yazdir", () => Tutanak(app, sonIslem, kisiId, onek, bas, bit, nolar)),
                Yazi("Son işlemin tutanağı: teslim eden ve alan imzalayıp dosyalayın.", false, 13, atlam: true));
            // Children[1] is the hint text, centred vertically next to the button.
            if (sonSatir.Children[1] is FrameworkElement ipucu) ipucu.VerticalAlignment = VerticalAlignment.Center;
            govde.Children.Add(Kart(sonSatir));
        }

        // The tiles for the first, second and fourth counts open a filtered list or report when
        // clicked; the 30-day tile has no click action.
        govde.Children.Add(DengeliIzgara([
            Istatistik("Depoda", Dv.Sayi(depoda), "arsiv", "gri", onTiklama: () => Gezgin.Liste("muhur", new { durum = "depoda" })),
            Istatistik("Zimmette", Dv.Sayi(zimmetli), "kilit", "mavi", onTiklama: () => Gezgin.Liste("muhur", new { durum = "zimmette" })),
            Istatistik("Son 30 günde kullanılan", Dv.Sayi(kullanilanOtuz), "onay", "yesil"),
            Istatistik("Fire / iptal / kayıp", Dv.Sayi(firelenen), "uyari", "kirmizi", onTiklama: () => Gezgin.Rapor("muhur-defteri"))]));

        // The "min_zimmet_muhur" setting defaults to 20. A holding below it gets a red "kritik"
        // badge.
        long minZimmet = app.SektorAyarTam("min_zimmet_muhur", 20);
        var satirlar = new List<object?[]>();
        // For each field user, three queries run: the numbers they hold, seals used in the last 30
        // days through servis_kaydi.teknisyen, and held seals issued more than 180 days ago.
        foreach (var (kid, ad) in kisiler)
        {
            var nolar = app.Db.Kolon("SELECT `muhur_no` FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ? ORDER BY `muhur_no`", kid).Select(Cevir.Metin).ToList();
            long otuzKullanilan = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` m JOIN `servis_kaydi` s ON s.`id` = m.`servis_kaydi_id` WHERE m.`durum` = 'kullanildi' AND s.`teknisyen` = ? AND m.`kullanim_tarihi` >= ?", kid, otuzGun);
            long bekleyen = app.Db.DegerTam("SELECT COUNT(*) FROM `muhur` WHERE `durum` = 'zimmette' AND `zimmetli` = ? AND `zimmet_tarihi` < ?", kid, Tr.TarihEkle(bugun, -180));
            // A user is skipped only when they hold nothing, used nothing in 30 days and the
            // active personel lookup gives 0.
            if (nolar.Count == 0 && otuzKullanilan == 0 && app.Db.DegerTam("SELECT `id` FROM `personel` WHERE `kullanici_id` = ? AND `aktif` = 1", kid) == 0)
                continue;
            // With the minimum at 20, a user holding 12 seals gets the count plus the badge, and a
            // user holding 25 gets the count alone.
            UIElement zimmetHucresi = nolar.Count >= minZimmet ? Yazi(nolar.Count.ToString(Inv), false, 13)
                : Yatay(6, Yazi(nolar.Count.ToString(Inv), false, 13), Rozet("kritik", "kirmizi", true));
            if (zimmetHucresi is FrameworkElement zimmetFe) zimmetFe.HorizontalAlignment = HorizontalAlignment.Right;
            // The per-user range text is cut to 160 characters; the depot summary below allows
            // 600.
            string aralik = Tr.Kisalt(Dv.AralikOzeti(nolar), 160);
            satirlar.Add([DvArayuz.Kalin(ad), zimmetHucresi,
                Yazi(aralik.Length > 0 ? aralik : "—", true, 12, atlam: true),
                otuzKullanilan.ToString(Inv),
                bekleyen > 0 ? Rozet(bekleyen.ToString(Inv), "turuncu", true) : "0",
                nolar.Count > 0 ? Buton("Tutanak", "hayalet", "yazdir", () => Tutanak(app, "zimmet", kid, "", "", "")) : null]);
        }
        govde.Children.Add(Kart(Tablo([
            new TabloSutunu("Teknisyen", false, "1.2*"), new TabloSutunu("Zimmette", sağaYaslı: true), new TabloSutunu("Numara aralıkları", false, "2.4*"),
            new TabloSutunu("Son 30 gün kullanılan", sağaYaslı: true), new TabloSutunu("180+ gün bekleyen", sağaYaslı: true), new TabloSutunu(""),
        ], satirlar, emptyText: "Saha kullanıcısı yok."), "Teknisyen zimmetleri (asgari stok: " + minZimmet.ToString(Inv) + ")"));

        var depodakiNolar = app.Db.Kolon("SELECT `muhur_no` FROM `muhur` WHERE `durum` = 'depoda' ORDER BY `muhur_no`").Select(Cevir.Metin).ToList();
        string depodaOzet = Tr.Kisalt(Dv.AralikOzeti(depodakiNolar), 600);
        govde.Children.Add(Kart(Yazi(depodaOzet.Length > 0 ? depodaOzet : "Depoda mühür yok.", false, 13, atlam: true), "Depodaki numara aralıkları"));

        // Only the forms need write permission; the tiles and tables show for every user.
        if (yaz)
        {
            govde.Children.Add(Izgara([GirisFormu(app, b, turSecenek), ZimmetFormu(app, b, kisiler)], 2, sutunGenisligi: 380));
        }
        govde.Children.Add(Ipucu("Fire, iptal ve kayıp: Mühürler listesinden ilgili mührü açıp durumunu değiştirin (açıklama zorunlu, teknik sorumlu onayı kaydedilir). Kullanılmış mühürün durumu değiştirilemez."));
        return new SayfaIcerigi(govde) { Aksiyonlar = { Buton("Mühür kullanım defteri", "hayalet", "kitap", () => Gezgin.Rapor("muhur-defteri")) } };
    }

    private static UIElement GirisFormu(Uygulama app, SayfaBaglami b, OrderedDictionary<string, string> turSecenek)
    {
        var onek = Metin("Ön ek", "NS"); onek.EnFazla = 10;
        var bas = Metin("Başlangıç no", "", atilanMetin: "ör. 001101", bosOlamaz: true);
        var bit = Metin("Bitiş no", "", atilanMetin: "ör. 001200", bosOlamaz: true);
        var tur = Secim("Tür", turSecenek.Select(x => new SecimOgesi(x.Key, x.Value)), "plastik_muhur");
        var parti = Metin("Parti / koli no");
        var dugme = Buton("Depoya gir", "ana", "ekle", () =>
        {
            // The type falls back to "plastik_muhur" when nothing is selected or the value isn't
            // one of the options.
            string t = tur.SeciliDeger is { } ts && turSecenek.ContainsKey(ts) ? ts : "plastik_muhur";
            // When DvArayuz.Dene returns false, the handler stops here, so no announcement or
            // refresh happens.
            if (!DvArayuz.Dene(app, () =>
            {
                var (eklenen, atlanan) = Dv.MuhurTopluGiris(app, Dv.Metin(onek.Deger), Dv.Metin(bas.Deger), Dv.Metin(bit.Deger), t, Dv.Metin(parti.Deger));
                // The notice is "basari" only when at least one seal was added; any skipped
                // numbers are summarised in the same message.
                app.Bildir(eklenen > 0 ? "basari" : "uyari",
                    $"{eklenen} mühür depoya girildi." + (atlanan.Count > 0 ? " Zaten kayıtlı olduğu için atlanan: " + Dv.AralikOzeti(atlanan) + "." : ""));
            })) return;
            KayitIslemleri.Duyur("muhur");
            // Clearing before refresh also removes any reprint parameters from an earlier
            // operation.
            b.Parametreler.Clear(); b.Yenile();
        });
        dugme.HorizontalAlignment = HorizontalAlignment.Left;
        return Kart(Dikey(12, Form([(onek, AlanGenisligi.Yarim), (tur, AlanGenisligi.Yarim), (bas, AlanGenisligi.Yarim), (bit, AlanGenisligi.Yarim), (parti, AlanGenisligi.Tam)]), dugme,
            Ipucu("Aralıktaki her numara ayrı mühür olarak açılır; numara uzunluğu girdiğiniz başlangıç / bitiş hanesi kadar sıfırla doldurulur. Kayıtlı numaralar atlanıp listelenir. Tek seferde en fazla 1000 mühür.")), "Toplu mühür girişi");
    }

    private static UIElement ZimmetFormu(Uygulama app, SayfaBaglami b, OrderedDictionary<long, string> kisiler)
    {
        var islem = Secim("İşlem", [new SecimOgesi("zimmet", "Zimmet ver (depodan)"), new SecimOgesi("iade", "İade al (depoya)"), new SecimOgesi("devir", "Teknisyene devret")], "zimmet");
        var kisi = Secim("Teknisyen (zimmet / devir alan)", kisiler.Select(x => new SecimOgesi(x.Key.ToString(Inv), x.Value)), atilanMetin: "Seçiniz…");
        var onek = Metin("Ön ek", "NS"); onek.EnFazla = 10;
        var bas = Metin("Başlangıç no", "", bosOlamaz: true); var bit = Metin("Bitiş no", "", bosOlamaz: true);
        var dugme = Buton("Uygula", "ana", "kilit", () =>
        {
            string isl = islem.SeciliDeger ?? "zimmet";
            // kisiId is null when nothing is selected, the value isn't numeric, or it parses to 0.
            long? kisiId = Cevir.SayisalMi(kisi.SeciliDeger) && Cevir.Tam(kisi.SeciliDeger) != 0 ? Cevir.Tam(kisi.SeciliDeger) : null;
            // The flag and number list sit outside the lambda so the results are still available
            // after Dene returns, when the parameters are written.
            string o = Dv.Metin(onek.Deger), bs = Dv.Metin(bas.Deger), bt = Dv.Metin(bit.Deger); bool islenenVar = false; string islenenNolar = "";
            if (!DvArayuz.Dene(app, () =>
            {
                var (islenen, atlanan) = Dv.MuhurZimmet(app, isl, o, bs, bt, kisiId);
                string fiil = isl switch { "zimmet" => "zimmetlendi", "iade" => "depoya iade alındı", _ => "devredildi" };
                // The skipped-number summary is cut to 200 characters so the notice stays short.
                app.Bildir(islenen.Count > 0 ? "basari" : "uyari",
                    islenen.Count + " mühür " + fiil + "." + (atlanan.Count > 0 ? " Uygun durumda olmadığı için atlanan: " + Tr.Kisalt(Dv.AralikOzeti(atlanan), 200) + "." : ""));
                // The numbers are joined with '\n', which Ciz splits on to rebuild the same list.
                islenenVar = islenen.Count > 0; islenenNolar = string.Join('\n', islenen);
            })) return;
            KayitIslemleri.Duyur("muhur");
            // Clearing first means a "kisi" from an earlier operation can't carry over. When no
            // seal was processed, no "son" is set and no reprint button appears.
            b.Parametreler.Clear();
            // İşlem sonrası tutanak düğmesi: bu işlemi, aralığı ve işlenen numaraları sorgu parametrelerinde sayfa boyunca taşı.
            if (islenenVar) { b.Parametreler["son"] = isl; if (kisiId is { } id) b.Parametreler["kisi"] = id.ToString(Inv); b.Parametreler["onek"] = o; b.Parametreler["bas"] = bs; b.Parametreler["bit"] = bt; b.Parametreler["nolar"] = islenenNolar; }
            b.Yenile();
        });
        dugme.HorizontalAlignment = HorizontalAlignment.Left;
        return Kart(Dikey(12, Form([(islem, AlanGenisligi.Yarim), (kisi, AlanGenisligi.Yarim), (onek, AlanGenisligi.Tam), (bas, AlanGenisligi.Yarim), (bit, AlanGenisligi.Yarim)]), dugme,
            Ipucu("Zimmet yalnızca depodaki, iade ve devir yalnızca zimmetteki mühürlere uygulanır; kullanılmış, fire ya da iptal mühürler atlanır. İşlemden sonra sayfanın üstündeki düğmeyle tutanak yazdırılır.")), "Zimmet, iade ve devir");
    }
}
