/*
 * Holds the domain rules of a measuring-instrument service workflow as static methods over Kayit
 * records: instrument cards, service records with test points, seals, quotes, work orders and
 * inspection applications. The paired ...Once and ...Sonra methods receive the incoming record and
 * its stored predecessor (eski, null for a new record). The ...Once ones fill defaults, validate
 * and return the record, rejecting it by throwing Hata, and the ...Sonra ones use the saved
 * record's Id to update linked rows. State passes between them through database columns:
 * ServisOnce sets muayeneye_hazir and basvuru_son_tarih, which AletDurum and BasvuruyaUygun later
 * read from servis_kaydi, and BasvuruSonra writes inspection results back onto the instrument.
 * Dates travel as yyyy-MM-dd strings compared ordinally, and the static tables at the end supply
 * the codes, labels and weights these methods share.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DamgaVakti;

/// <summary>
/// Every member is static; the dictionaries and arrays at the bottom are lookup tables read by the
/// methods above them.
/// </summary>
public static class Dv
{
    /// <summary>
    /// Rounds halves away from zero, so 2.5 becomes 3 and -2.5 becomes -3, where the default
    /// banker's rounding of Math.Round would give 2 and -2.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Keeps only the first ten characters of the text form, so a "yyyy-MM-dd HH:mm:ss" timestamp
    /// is cut to its day part; shorter text, including empty, is returned as it is.
    /// </summary>
    public static string Gun(object? s)
    {
        var m = Cevir.Metin(s);
        return m.Length >= 10 ? m[..10] : m;
    }
    /// <summary>
    /// Null or empty input gives an empty string; otherwise at most n leading characters, e.g. n =
    /// 3 turns "abcdef" into "abc".
    /// </summary>
    public static string Kes(string? s, int n) => string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= n ? s : s[..n]);

    /// <summary>
    /// Null is handled here before Cevir.Metin is reached, and the result is trimmed.
    /// </summary>
    public static string Metin(object? x) => x == null ? string.Empty : Cevir.Metin(x).Trim();
    public static string Sayi(long n) => n.ToString(Inv);
    /// <summary>
    /// Values match when their texts are equal, or when Cevir.SayisalMi accepts both and they
    /// differ by less than 0.0001, so "1.50" and "1.5" count as the same value.
    /// </summary>
    public static bool AyniDeger(object? e, object? y) => Cevir.Metin(e) == Cevir.Metin(y) || Cevir.SayisalMi(e) && Cevir.SayisalMi(y) && Math.Abs(Cevir.Ondalik(e) - Cevir.Ondalik(y)) < 0.0001m;
    public static long? KullaniciId(Uygulama app) => app.Kimlik.Kullanici?.Id;
    /// <summary>
    /// Passes when nobody is signed in or the user is Yonetici, and otherwise only if at least one
    /// role is given and RolIzinli accepts it; called with no roles, as KalemKurallari does, only
    /// the first two cases pass.
    /// </summary>
    public static bool Rol(Uygulama app, params string[] roller) => app.Kimlik.Kullanici == null || app.Kimlik.Yonetici || roller.Length != 0 && app.Kimlik.RolIzinli(roller);
    public static bool TeknisyenMi(Uygulama app) => app.Kimlik.Kullanici != null && app.Kimlik.Rol == "teknisyen";
    public static bool ParaGorur(Uygulama app) => Rol(app, "ofis", "muhasebe");

    /// <summary>
    /// Customer ids from work orders assigned to the current user (0 when nobody is signed in).
    /// When no row matches, the list holds the single value 0, so callers always receive a
    /// non-empty list.
    /// </summary>
    public static List<long> TeknisyenMusterileri(Uygulama app)
    {
        var liste = app.Db.KolonTam("SELECT DISTINCT `musteri_id` FROM `is_emri` WHERE `atanan` = ? AND `musteri_id` IS NOT NULL", KullaniciId(app) ?? 0L).ToList();
        return liste.Count > 0 ? liste : new List<long> { 0L };
    }

    /// <summary>
    /// OrderedDictionary keeps the ORDER BY `ad` sequence of the query, so callers get field users
    /// keyed by id in name order.
    /// </summary>
    public static OrderedDictionary<long, string> SahaKullanicilari(Uygulama app)
    {
        var sonuc = new OrderedDictionary<long, string>();
        foreach (var k in app.Db.Satirlar("SELECT `id`, `ad` FROM `sistem_kullanici` WHERE `aktif` = 1 AND `rol` IN ('teknisyen', 'teknik_sorumlu', 'yonetici') ORDER BY `ad`"))
            sonuc[k.Tam("id")] = k.Metin("ad");
        return sonuc;
    }

    /// <summary>
    /// Trims, passes the text through Tr.TrBuyuk, then removes every run of whitespace, '-', '.',
    /// '/' and '_', so "ab-12 /3" and "ab 12.3" produce the same key; used for duplicate-serial
    /// checks and seal-number comparison.
    /// </summary>
    public static string SeriNorm(object? s) => Regex.Replace(Tr.TrBuyuk(Cevir.Metin(s).Trim()), @"[\s\-\./_]+", string.Empty);
    /// <summary>
    /// Only the yyyy-MM-dd part is parsed, with the invariant culture; text in any other shape
    /// makes ParseExact throw FormatException.
    /// </summary>
    private static DateTime TarihOku(string t) => DateTime.ParseExact(Gun(t), "yyyy-MM-dd", Inv);
    private static string TarihYaz(DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Moves to the first of the month before adding months, then clamps the day to the target
    /// month's length. Day 31 moved into a 30-day month lands on day 30, and into a 29-day February
    /// on day 29; negative ay moves backwards the same way.
    /// </summary>
    public static string AyEkle(string tarih, int ay)
    {
        var t = TarihOku(tarih);
        var hedef = new DateTime(t.Year, t.Month, 1).AddMonths(ay);
        return TarihYaz(new DateTime(hedef.Year, hedef.Month, Math.Min(t.Day, DateTime.DaysInMonth(hedef.Year, hedef.Month))));
    }

    /// <summary>
    /// A date counts as non-working when Tr.IsoGun gives 6 or more, or when its month-day part is
    /// one of a fixed set of "MM-dd" strings that are matched in every year.
    /// </summary>
    public static bool TatilMi(string t) => Tr.IsoGun(TarihOku(t)) >= 6 || Gun(t).Substring(5, 5) is "01-01" or "04-23" or "05-01" or "05-19" or "07-15" or "08-30" or "10-29";

    /// <summary>
    /// Starts on the day after bas and counts only days TatilMi rejects, returning the gun-th such
    /// day; gun of 0 or less returns the day part of bas unchanged. The adim counter stops the loop
    /// after 2000 steps whatever the count reached.
    /// </summary>
    public static string IsGunuEkle(string bas, int gun)
    {
        string t = Gun(bas);
        for (int sayac = 0, adim = 0; sayac < gun && adim < 2000; adim++)
        {
            t = Tr.TarihEkle(t, 1, "day");
            if (!TatilMi(t)) sayac++;
        }
        return t;
    }

    /// <summary>
    /// Counts working days after the earlier date up to and including the later one, and gives a
    /// negative result when bit is earlier than bas. Ordinal comparison works because both values
    /// are zero-padded yyyy-MM-dd; equal days give 0 and the loop is capped at 4000 steps.
    /// </summary>
    public static int IsGunuSay(string bas, string bit)
    {
        bas = Gun(bas);
        bit = Gun(bit);
        if (bas == bit) return 0;
        int yon = string.CompareOrdinal(bit, bas) > 0 ? 1 : -1;
        var (t, son) = yon > 0 ? (bas, bit) : (bit, bas);
        int n = 0;
        for (int adim = 0; string.CompareOrdinal(t, son) < 0 && adim < 4000; adim++)
        {
            t = Tr.TarihEkle(t, 1, "day");
            if (!TatilMi(t)) n++;
        }
        return yon * n;
    }

    /// <summary>WhatsApp hatırlatma şablonu; ayarda şablon yoksa bu kullanılır.</summary>
    public const string WaSablon = "Sayın {musteri}, {firma} olarak takibini yaptığımız {adet} adet ölçü aletinizin periyodik muayene vadesi yaklaşıyor (en yakın: {tarih}). Muayene hazırlığı ve randevu için bize bu numaradan yazabilirsiniz. {telefon}";

    /// <summary>
    /// Unknown codes are shown as the raw code itself.
    /// </summary>
    public static string DurumAdi(string durum) => MuayeneDurum.TryGetValue(durum, out var ad) ? ad : durum;
    /// <summary>
    /// Unknown codes fall back to "gri", the colour also used for bilinmiyor and muayene_disi.
    /// </summary>
    public static string DurumRengi(string durum) => MuayeneRenk.TryGetValue(durum, out var renk) ? renk : "gri";

    /// <summary>
    /// Expects text starting "yyyy-MM"; the month digits index Aylar directly, so month 3 gives the
    /// third label followed by the year. A month outside 1 to 12 is shown as its two raw digits.
    /// </summary>
    public static string AyEtiketi(string ym)
    {
        long ay = Cevir.Tam(ym.Substring(5, 2));
        return (ay is >= 1 and <= 12 ? Aylar[ay] : ym.Substring(5, 2)) + " " + ym[..4];
    }

    /// <summary>
    /// Computes the next inspection due date from the last inspection date and/or the last stamp
    /// year. The period comes from the type's periyot_ay (24 when absent, at least 1); the year
    /// comes from sonYilHam, or else from the first four characters of the last date, and a year of
    /// 0 counts as missing. Returns null when neither a date nor a year is available.
    /// </summary>
    public static string? SonrakiMuayene(Kayit? tur, object? sonTarihHam, object? sonYilHam)
    {
        int periyot = Math.Max(1, (int)(tur != null && tur["periyot_ay"] != null ? tur.Tam("periyot_ay") : 24L));
        string? sonTarih = Cevir.Bos(sonTarihHam) ? null : Gun(sonTarihHam);
        long? yil = !Cevir.Bos(sonYilHam) ? Cevir.Tam(sonYilHam) : sonTarih != null ? Cevir.Tam(sonTarih[..4]) : null;
        if (yil == 0) yil = null;
        // Year-based types ignore the exact date: the period in months is rounded up to whole
        // years and the due date is 31 December of that year. With periyot 18 and year Y the
        // result is Y+2 (ceiling of 1.5), the same as for periyot 24.
        if ((tur?.MetinVeyaNull("vade_hesap") ?? "tarih_bazli") == "yil_bazli")
            return yil == null ? null : (yil.Value + (long)Math.Ceiling(periyot / 12m)).ToString(Inv) + "-12-31";
        // Date-based types add the period in months to the last inspection date; without a date, 1
        // January of the known year is used as the start.
        if (sonTarih != null) return AyEkle(sonTarih, periyot);
        return yil == null ? null : AyEkle(yil.Value.ToString(Inv) + "-01-01", periyot);
    }

    /// <summary>
    /// Derives the inspection status code of an instrument card. Out-of-service card states win
    /// first; for a stored card (id not 0) inspection and service history decide next; only after
    /// that does the due date relative to today choose between gecikmis, yaklasan and gecerli.
    /// </summary>
    public static string AletDurum(Uygulama app, Kayit a, long id)
    {
        if ((a.MetinVeyaNull("durum") ?? "aktif") is "hurda" or "satildi" or "baska_serviste" or "depoda") return "muayene_disi";
        string son = a.Metin("son_muayene_tarihi");
        // A new card (id 0) has no stored history, so the application-row and service-record
        // queries are skipped.
        if (id != 0)
        {
            // Takes the most recent decided application row (uygun or ret), treating a missing
            // inspection date as the oldest; ret keeps that row's date only when the latest result
            // is a rejection.
            var kalem = app.Db.Satir("SELECT `sonuc`, `muayene_tarihi` FROM `basvuru_kalem` WHERE `olcu_aleti_id` = ? AND `sonuc` IN ('uygun', 'ret') ORDER BY COALESCE(`muayene_tarihi`, '1900-01-01') DESC, `id` DESC LIMIT 1", id);
            string ret = kalem != null && kalem.Metin("sonuc") == "ret" ? kalem.Metin("muayene_tarihi") : string.Empty;
            // esik is the later of the last inspection date and the rejection date; "0000-00-00"
            // for an empty esik lets any repair date compare as later.
            string esik = string.CompareOrdinal(son, ret) >= 0 ? son : ret;
            if (esik.Length == 0) esik = "0000-00-00";
            // Only service records that ServisOnce marked ready for inspection, with an
            // application deadline, count as a repair; one dated after esik puts the card in
            // tamir_sonrasi.
            string tamir = app.Db.DegerMetin("SELECT MAX(`islem_tarihi`) FROM `servis_kaydi` WHERE `olcu_aleti_id` = ? AND `muayeneye_hazir` = 1 AND `basvuru_son_tarih` IS NOT NULL", id) ?? string.Empty;
            if (tamir.Length > 0 && string.CompareOrdinal(Gun(tamir), esik) > 0) return "tamir_sonrasi";
            // A rejection on or after the last inspection date keeps the card in ret until a newer
            // inspection or repair replaces it.
            if (ret.Length > 0 && string.CompareOrdinal(ret, son) >= 0) return "ret";
        }
        string? vade = a.MetinVeyaNull("sonraki_muayene_tarihi");
        if (string.IsNullOrEmpty(vade)) return "bilinmiyor";
        // fark comes from Tr.GunFarki(today, due date); with the default yaklasan_gun setting of
        // 90, a fark of 45 gives yaklasan, 91 gives gecerli and -1 gives gecikmis.
        int fark = Tr.GunFarki(Tr.Bugun(), vade);
        return fark < 0 ? "gecikmis" : fark > app.SektorAyarTam("yaklasan_gun", 90L) ? "gecerli" : "yaklasan";
    }

    /// <summary>
    /// Summarises the child instruments of a pump: the most urgent status by DurumAgirlik and the
    /// earliest due date among children that are not muayene_disi. With no children it returns
    /// (null, null) so callers leave the pump untouched.
    /// </summary>
    public static (string? Durum, string? Vade) PompaOzet(Uygulama app, long pompaId)
    {
        var aletler = app.Db.Satirlar("SELECT `muayene_durumu`, `sonraki_muayene_tarihi` FROM `olcu_aleti` WHERE `ust_alet_id` = ?", pompaId);
        if (aletler.Count == 0) return (null, null);
        // Starting from muayene_disi (weight 0) means any known child status replaces it; codes
        // missing from DurumAgirlik also weigh 0 and never replace the current one.
        string durum = "muayene_disi";
        string? vade = null;
        foreach (var a in aletler)
        {
            string d = a.MetinVeyaNull("muayene_durumu") ?? "bilinmiyor";
            // Children gecerli (1) and yaklasan (3) give yaklasan; adding a gecikmis child (6)
            // makes the whole pump gecikmis.
            if (DurumAgirlik.GetValueOrDefault(d) > DurumAgirlik.GetValueOrDefault(durum)) durum = d;
            string v = a.Metin("sonraki_muayene_tarihi");
            if (d != "muayene_disi" && v.Length > 0 && (vade == null || string.CompareOrdinal(v, vade) < 0)) vade = v;
        }
        return (durum, vade);
    }

    /// <summary>
    /// Acts only when the given id belongs to a pump record, and writes the summary straight
    /// through app.Db.Guncelle rather than app.Kaydet.
    /// </summary>
    public static void PompaGuncelle(Uygulama app, long pompaId)
    {
        if (app.Db.DegerMetin("SELECT `kayit_tipi` FROM `olcu_aleti` WHERE `id` = ?", pompaId) != "pompa") return;
        var (durum, vade) = PompaOzet(app, pompaId);
        if (durum != null) app.Db.Guncelle("olcu_aleti", new Kayit { ["muayene_durumu"] = durum, ["sonraki_muayene_tarihi"] = vade }, pompaId);
    }

    /// <summary>
    /// Normalises and validates an instrument card before it is saved and returns it. It fills
    /// values from a linked pump and from the customer, detects a serial number already used by
    /// another active card, carries history over when the owner changes, and recomputes due date
    /// and status. AletSonra must run after the save to finish the pump and hand-over updates.
    /// </summary>
    public static Kayit AletOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // id is 0 for a new card, and 0 is also what the duplicate-serial query excludes in that
        // case.
        long id = eski?.Id ?? 0L;
        k["seri_no"] = k.Metin("seri_no").Trim();
        k["seri_no_norm"] = SeriNorm(k["seri_no"]);
        if (k.Metin("kayit_tipi").Length == 0) k["kayit_tipi"] = "alet";
        // A linked pump must be another record whose kayit_tipi is pompa; a link to anything else
        // is cleared. A valid pump dictates the customer and fills branch, province and district
        // only where the card leaves them blank.
        if (!Cevir.Bos(k["ust_alet_id"]))
        {
            if (eski != null && k.Tam("ust_alet_id") == id) throw new Hata("Bir alet kendisinin pompası olarak seçilemez.");
            var pompa = app.Bul("olcu_aleti", k.Tam("ust_alet_id"));
            if (pompa != null && pompa.Metin("kayit_tipi") != "pompa") { pompa = null; k["ust_alet_id"] = null; }
            if (pompa != null)
            {
                k["musteri_id"] = pompa["musteri_id"];
                foreach (var alan in new[] { "sube_adi", "il", "ilce" })
                    if (Cevir.Bos(k[alan])) k[alan] = pompa[alan];
            }
            // Any card that arrives with a parent link becomes an ordinary instrument, even when
            // the link was just cleared above.
            k["kayit_tipi"] = "alet";
        }
        // Province and district come from the customer only for the fields still empty after the
        // pump step.
        if (!Cevir.Bos(k["musteri_id"]) && (Cevir.Bos(k["il"]) || Cevir.Bos(k["ilce"])))
        {
            var m = app.Bul("musteri", k.Tam("musteri_id"));
            if (m != null)
            {
                if (k.Metin("il").Length == 0) k["il"] = m["il"];
                if (k.Metin("ilce").Length == 0) k["ilce"] = m["ilce"];
            }
        }
        // The duplicate search runs only for new cards, or when the normalised serial or the brand
        // (compared after Kucult) changed, so re-saving an unchanged card does not trip over its
        // own earlier hand-over.
        bool seriDegisti = eski == null || SeriNorm(eski["seri_no"]) != k.Metin("seri_no_norm") || Kucult(eski["marka"]) != Kucult(k["marka"]);
        object? onceki = eski?["onceki_kayit_id"];
        if (seriDegisti && k.Metin("seri_no_norm").Length > 0)
        {
            // Looks at other cards, not hurda or satildi, with the same normalised serial. Two
            // non-empty brands that differ mean a different instrument and the row is skipped; an
            // empty brand on either side still counts as a match.
            foreach (var o in app.Db.Satirlar("SELECT * FROM `olcu_aleti` WHERE `seri_no_norm` = ? AND `id` <> ? AND `durum` NOT IN ('hurda', 'satildi')", k.Metin("seri_no_norm"), id))
            {
                string digerMarka = Kucult(o["marka"]), buMarka = Kucult(k["marka"]);
                if (digerMarka.Length > 0 && buMarka.Length > 0 && digerMarka != buMarka) continue;
                // Without devir_onay the save is rejected; with it the first matching card becomes
                // onceki_kayit_id and only that one is used, because of the break.
                if (Cevir.Bos(k["devir_onay"]))
                    throw new Hata($"Bu seri numarası ({k.Metin("seri_no")}) {o.Metin("alet_no")} numaralı aktif alet kartında kayıtlı ({app.GorunumAdi("musteri", o.Tam("musteri_id"))}). Alet el değiştirdiyse \"El değiştirdi\" kutusunu işaretleyin: eski kart \"satıldı\" olarak kapanır ve vade bilgileri yeni karta aktarılır.");
                onceki = o.Tam("id");
                // The card is re-read through app.Bul and falls back to the raw query row when
                // that returns null.
                var eskiKart = app.Bul("olcu_aleti", o.Tam("id")) ?? o;
                // History fields are copied only into blanks, so anything typed on the new card
                // wins over the old card's values.
                foreach (var alan in new[] { "son_muayene_tarihi", "son_damga_yili", "mevcut_muhur_no", "tip_onay_no", "imal_yili", "e_degeri", "max_kapasite" })
                    if (Cevir.Bos(k[alan]) && !Cevir.Bos(eskiKart[alan])) k[alan] = eskiKart[alan];
                break;
            }
        }
        // onceki_kayit_id keeps the stored value unless a match above replaced it; devir_onay is
        // reset to 0 so the confirmation does not carry into later saves.
        k["onceki_kayit_id"] = onceki;
        k["devir_onay"] = 0;
        var tur = !Cevir.Bos(k["alet_turu_id"]) ? app.Bul("alet_turu", k.Tam("alet_turu_id")) : null;
        if (Cevir.Bos(k["dogruluk_sinifi"]) && tur != null) k["dogruluk_sinifi"] = tur["varsayilan_sinif"];
        // When only a last inspection date is given, its first four characters become the stamp
        // year that SonrakiMuayene may use.
        if (!Cevir.Bos(k["son_muayene_tarihi"]) && Cevir.Bos(k["son_damga_yili"])) k["son_damga_yili"] = Gun(k["son_muayene_tarihi"])[..4];
        string? sonraki = SonrakiMuayene(tur, k["son_muayene_tarihi"], k["son_damga_yili"]);
        if (sonraki != null) k["sonraki_muayene_tarihi"] = sonraki;
        // vade_dogrulandi is 1 only when a due date was computed and a real last-inspection date
        // exists, so a due date estimated from the year alone stays 0.
        k["vade_dogrulandi"] = sonraki == null || Cevir.Bos(k["son_muayene_tarihi"]) ? 0 : 1;
        // When both the due date and the last inspection date change, the previous due date is
        // kept in onceki_vade; otherwise the stored onceki_vade is carried over, which is null for
        // a new card. Donusum uses onceki_vade to place renewed instruments in their original
        // window.
        if (eski != null && !Cevir.Bos(eski["sonraki_muayene_tarihi"]) && eski.Metin("sonraki_muayene_tarihi") != Cevir.Metin(k["sonraki_muayene_tarihi"]) && eski.Metin("son_muayene_tarihi") != k.Metin("son_muayene_tarihi"))
            k["onceki_vade"] = eski["sonraki_muayene_tarihi"];
        else k["onceki_vade"] = eski?["onceki_vade"];
        k["muayene_durumu"] = AletDurum(app, k, id);
        // A stored pump takes its status and due date from its children; a new pump has no
        // children yet and keeps the value from AletDurum.
        if (eski != null && k.Metin("kayit_tipi") == "pompa")
        {
            var (durum, vade) = PompaOzet(app, id);
            if (durum != null)
            {
                k["muayene_durumu"] = durum;
                k["sonraki_muayene_tarihi"] = vade;
            }
        }
        return k;
    }

    /// <summary>
    /// Runs after the card is stored, so PompaOzet sees the new child values. Both the current
    /// parent pump and, if the link moved, the previous one are refreshed.
    /// </summary>
    public static void AletSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        if (!Cevir.Bos(k["ust_alet_id"])) PompaGuncelle(app, k.Tam("ust_alet_id"));
        if (eski != null && !Cevir.Bos(eski["ust_alet_id"]) && eski.Tam("ust_alet_id") != k.Tam("ust_alet_id")) PompaGuncelle(app, eski.Tam("ust_alet_id"));
        // Only a newly set onceki_kayit_id closes the old card: it becomes satildi and
        // muayene_disi, and one log entry names the new card's number.
        if (!Cevir.Bos(k["onceki_kayit_id"]) && k.Tam("onceki_kayit_id") != (eski?.Tam("onceki_kayit_id") ?? 0L))
        {
            app.Db.Guncelle("olcu_aleti", new Kayit { ["durum"] = "satildi", ["muayene_durumu"] = "muayene_disi" }, k.Tam("onceki_kayit_id"));
            app.KayitEkle("guncelle", "olcu_aleti", k.Tam("onceki_kayit_id"), "El değiştirdi; yeni kart: " + k.Metin("alet_no"));
        }
    }

    /// <summary>
    /// Decides whether an instrument may be added to an inspection application. muayene_disi never
    /// may; statuses that already need inspection always may; any other status, such as gecerli,
    /// needs a service record ready for inspection dated on or after the last inspection
    /// (1900-01-01 when that date is empty).
    /// </summary>
    public static bool BasvuruyaUygun(Uygulama app, Kayit a)
    {
        string durum = a.Metin("muayene_durumu");
        if (durum == "muayene_disi") return false;
        if (durum is "yaklasan" or "gecikmis" or "tamir_sonrasi" or "ret" or "bilinmiyor") return true;
        string son = a.Metin("son_muayene_tarihi");
        return app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `olcu_aleti_id` = ? AND `muayeneye_hazir` = 1 AND `islem_tarihi` >= ?", a.Id, son.Length > 0 ? son : "1900-01-01") > 0;
    }

    /// <summary>
    /// "ilk" uses factor 1; any other key uses the type's kullanim_hata_carpani when non-zero, else
    /// 2. The result multiplies the base MPE in MpeTarti and Mpe.
    /// </summary>
    public static decimal Carpan(Kayit? tur, string anahtar) => anahtar == "ilk" ? 1m : (tur?.Ondalik("kullanim_hata_carpani") is { } c && c != 0m ? c : 2m);

    /// <summary>
    /// Base MPE for a weighing instrument: the load is expressed in units of e and compared with a
    /// class-dependent threshold hp, giving 0.5e up to hp, 1e up to 4·hp and 1.5e beyond. For class
    /// iii (hp 500), e = 0.01 and load 3: m = 300, base 0.005, times carpan 2 gives 0.01. A class
    /// missing from the switch uses 500.
    /// </summary>
    public static decimal? MpeTarti(decimal yuk, decimal e, string sinif, decimal carpan)
    {
        if (e <= 0m) return null;
        decimal hp = sinif switch { "i" => 50_000m, "ii" => 5_000m, "iii" => 500m, "iiii" => 50m, _ => 500m };
        decimal m = Math.Abs(yuk) / e;
        decimal esas = (m <= hp ? 0.5m : m <= 4m * hp ? 1.0m : 1.5m) * e;
        return Yuvarla(esas * carpan, 6);
    }

    /// <summary>Satırın <c>mpe</c> değerini ekipman tipine göre hesaplar.</summary>
    public static decimal? Mpe(Kayit? tur, Kayit alet, string testTuru, object? yukHam, decimal carpan)
    {
        // No load value means no MPE, and the row is not judged against one.
        if (Cevir.NullVeyaBos(yukHam)) return null;
        decimal yuk = Cevir.Ondalik(yukHam);
        var yontem = tur?.MetinVeyaNull("hata_yontemi") ?? "yok";
        // tarti_e: the zero test gets 0.25e and the multiplier is not applied; other tests take
        // the card's class, else the type's default class, else "iii".
        if (yontem == "tarti_e")
        {
            decimal e = alet.Ondalik("e_degeri");
            if (e <= 0m) return null;
            if (testTuru == "sifir") return Yuvarla(0.25m * e, 6);
            string sinif = alet.Metin("dogruluk_sinifi");
            if (sinif.Length == 0) sinif = tur?.MetinVeyaNull("varsayilan_sinif") ?? "iii";
            if (sinif.Length == 0) sinif = "iii";
            return MpeTarti(yuk, e, sinif, carpan);
        }
        // yontem can only be "yuzde" when tur is non-null, since a null tur gives "yok". The
        // percentage is multiplied by carpan and, for mmq, again by mmq_carpani (2 when zero).
        // With 0.5 %, carpan 2 and load 20 the MPE is 0.2; an mmq point of 2 with factor 2 gives 2
        // % of 2 = 0.04.
        if (yontem == "yuzde")
        {
            decimal ip = tur!.Ondalik("ilk_muayene_hata_yuzde");
            if (ip <= 0m) return null;
            ip *= carpan;
            if (testTuru == "mmq")
            {
                decimal cm = tur.Ondalik("mmq_carpani");
                ip *= cm != 0m ? cm : 2m;
            }
            return Yuvarla(Math.Abs(yuk) * ip / 100m, 6);
        }
        return null;
    }

    /// <summary>Gösterge hatası; ek ağırlık varsa e/2 düzeltmesiyle hesaplanır.</summary>
    public static decimal? HataHesapla(Kayit r)
    {
        // Without an indication there is no error. With an added weight the error is indication +
        // e/2 − added weight − load: load 10, indication 10, e 0.01, added 0.004 gives 0.001;
        // without it the error is indication − load.
        if (Cevir.NullVeyaBos(r["gosterge"])) return null;
        decimal gsk = r.Ondalik("gosterge"), yuk = r.Ondalik("yuk"), ek = r.Ondalik("ek_agirlik"), e = r.Ondalik("e_degeri");
        return Yuvarla(ek > 0m ? gsk + e / 2m - ek - yuk : gsk - yuk, 6);
    }

    /// <summary>
    /// Prepares measurement rows for judging, working on r taken from s.Kopya(). A tarti_e row with
    /// no positive e takes the instrument's e; mpe is computed only when the row has none, so a
    /// stored MPE is kept. hata is recomputed on every call.
    /// </summary>
    public static List<Kayit> SatirlariTamamla(IEnumerable<Kayit> satirlar, Kayit? tur, Kayit alet, decimal carpan)
    {
        var sonuc = new List<Kayit>();
        foreach (var s in satirlar)
        {
            var r = s.Kopya();
            if (tur?.Metin("hata_yontemi") == "tarti_e" && (Cevir.Bos(r["e_degeri"]) || r.Ondalik("e_degeri") <= 0m) && alet.Ondalik("e_degeri") > 0m)
                r["e_degeri"] = alet.Ondalik("e_degeri");
            // Rows without a test type are treated as dogrusallik when their MPE is computed.
            if (Cevir.NullVeyaBos(r["mpe"])) r["mpe"] = Mpe(tur, alet, r.MetinVeyaNull("test_turu") ?? "dogrusallik", r["yuk"], carpan);
            decimal? h = HataHesapla(r);
            r["hata"] = h;
            // uygun is 1 when |hata| ≤ mpe (a 1e-9 margin absorbs decimal noise), 0 otherwise, and
            // null when either value is missing.
            r["uygun"] = h != null && r["mpe"] != null ? (Math.Abs(h.Value) <= r.Ondalik("mpe") + 0.000000001m ? 1 : 0) : null;
            sonuc.Add(r);
        }
        return sonuc;
    }

    /// <summary>
    /// Sonuc is uygun, eksik or uygun_degil; OnceOlculen counts measured rows taken before
    /// adjustment, which do not affect Sonuc.
    /// </summary>
    public sealed record Degerlendirme(string Sonuc, int Olculen, int Eksik, int Hatali, decimal? TekrarFark, bool TekrarUygun, int OnceOlculen);

    /// <summary>Servis sonucu: yalnızca ölçülen noktalar MPE ile kıyaslanır; tümü dolmadan "uygun" yok; tekrarlanabilirlik ≤ MPE.</summary>
    public static Degerlendirme Degerlendir(IEnumerable<Kayit> satirlar)
    {
        // Rows flagged ayar_oncesi are counted only when measured and are skipped for the verdict;
        // unmeasured rows add to eksik; a measured row fails only when it has an MPE and |error|
        // exceeds it.
        int olc = 0, eksik = 0, hata = 0, once = 0;
        var tekrar = new List<(decimal Hata, decimal Mp)>();
        foreach (var s in satirlar)
        {
            decimal? h = HataHesapla(s);
            if (!Cevir.Bos(s["ayar_oncesi"])) { once += h != null ? 1 : 0; continue; }
            if (h == null) { eksik++; continue; }
            olc++;
            object mp = s["mpe"];
            if (!Cevir.NullVeyaBos(mp) && Math.Abs(h.Value) > Cevir.Ondalik(mp) + 0.000000001m) hata++;
            // Repeatability errors are collected with their MPE so the spread between them can be
            // judged after the loop.
            if (s.Metin("test_turu") == "tekrarlanabilirlik") tekrar.Add((h.Value, Cevir.Ondalik(mp)));
        }
        decimal? fark = null; bool uy = true;
        // With two or more repeatability readings the spread is max − min of their errors, checked
        // against the first reading's MPE when that is positive. Errors 0.01, −0.005 and 0 give a
        // spread of 0.015, which fails an MPE of 0.01.
        if (tekrar.Count >= 2)
        {
            fark = Yuvarla(tekrar.Max(x => x.Hata) - tekrar.Min(x => x.Hata), 6);
            if (tekrar[0].Mp > 0m && fark > tekrar[0].Mp + 0.000000001m) uy = false;
        }
        // Any failure decides first, so a record can be uygun_degil while still incomplete;
        // otherwise nothing measured or any missing point gives eksik, and only a complete,
        // passing set gives uygun.
        string sonuc = hata > 0 || !uy ? "uygun_degil" : (olc == 0 || eksik > 0 ? "eksik" : "uygun");
        return new Degerlendirme(sonuc, olc, eksik, hata, fark, uy, once);
    }

    /// <summary>
    /// Converts only between units of the same table: 2500 g to kg is 2500 × 1 / 1000 = 2.5.
    /// Unknown units or a mass-to-volume pair return the value unchanged; keys are matched
    /// case-sensitively.
    /// </summary>
    public static decimal BirimCevir(decimal deger, string kaynak, string hedef)
    {
        var kutle = new Dictionary<string, decimal> { ["mg"] = 0.001m, ["g"] = 1m, ["kg"] = 1000m, ["t"] = 1_000_000m };
        var hacim = new Dictionary<string, decimal> { ["ml"] = 0.001m, ["l"] = 1m };
        foreach (var tablo in new[] { kutle, hacim })
            if (tablo.TryGetValue(kaynak, out var k1) && tablo.TryGetValue(hedef, out var k2)) return deger * k1 / k2;
        return deger;
    }

    /// <summary>
    /// Rounds to the nearest whole multiple of e: x = 1.2374 with e = 0.005 is 247.48 steps,
    /// rounded to 247, giving 1.235. Without a positive e it rounds to four decimals.
    /// </summary>
    public static decimal EYuvarla(decimal x, decimal e) => e > 0m ? Yuvarla(Yuvarla(x / e, 0) * e, 6) : Yuvarla(x, 4);

    /// <summary>
    /// Builds the empty test-point rows for a service record from the type's error method and the
    /// instrument's e and capacities. Each point gets its expected load and a precomputed MPE, with
    /// gosterge and ek_agirlik left null for entry.
    /// </summary>
    public static List<Kayit> TestNoktalari(Uygulama app, Kayit alet, Kayit? tur, string carpanAnahtar = "kullanim", bool ayarOncesi = false)
    {
        string yontem = tur?.MetinVeyaNull("hata_yontemi") ?? "yok";
        string kat = tur?.MetinVeyaNull("kategori") ?? "diger";
        decimal carpan = Carpan(tur, carpanAnahtar);
        decimal e = alet.Ondalik("e_degeri"), max = alet.Ondalik("max_kapasite");
        var noktalar = new List<(string Tur, string Nokta, decimal? Yuk)>();
        void Ekle(string tt, string nokta, decimal? yuk) => noktalar.Add((tt, nokta, yuk));
        // Weighing instruments with e and max: zero, Min (20e when no minimum is set), 500e and
        // 2000e only when strictly between Min and Max/2, then Max/2 and Max. With e = 0.005 and
        // max 15: Min 0.1, 500e = 2.5 is kept, 2000e = 10 is dropped, followed by 7.5 and 15.
        if (yontem == "tarti_e" && e > 0m && max > 0m)
        {
            decimal min = alet.Ondalik("min_kapasite");
            if (min == 0m) min = 20m * e;
            Ekle("sifir", "Sıfır / dara", 0m);
            Ekle("dogrusallik", "Min", EYuvarla(min, e));
            foreach (int kez in new[] { 500, 2000 })
            {
                decimal yuk = kez * e;
                if (yuk > min && yuk < max / 2m) Ekle("dogrusallik", kez.ToString(Inv) + "e", EYuvarla(yuk, e));
            }
            Ekle("dogrusallik", "Max/2", EYuvarla(max / 2m, e));
            Ekle("dogrusallik", "Max", EYuvarla(max, e));
            // tur is non-null here because yontem came from it. The default is 4 support points;
            // up to 4 supports each get Max/3, more get Max/(n−1), and a negative setting still
            // gives at least one point.
            long tasiyici = tur!.Tam("tasiyici_nokta_sayisi");
            int destek = (int)Math.Max(1L, tasiyici != 0 ? tasiyici : 4L);
            decimal eksantrik = EYuvarla(destek <= 4 ? max / 3m : max / (destek - 1), e);
            for (int i = 1; i <= destek; i++) Ekle("eksantrik", "Destek noktası " + i.ToString(Inv), eksantrik);
            // At least two repeatability readings (3 by default) at 0.8·Max, the minimum
            // Degerlendir needs to compute a spread.
            long tekrar = tur.Tam("tekrar_sayisi");
            int tekrarSayisi = (int)Math.Max(2L, tekrar != 0 ? tekrar : 3L);
            decimal tekrarYuk = EYuvarla(0.8m * max, e);
            for (int i = 1; i <= tekrarSayisi; i++) Ekle("tekrarlanabilirlik", "Tekrar " + i.ToString(Inv) + " (0,8·Max)", tekrarYuk);
        }
        else if (yontem == "yuzde" && kat == "taksimetre")
        {
            // Taximeter fare points are expected fares from the sector settings: with the defaults
            // 50 and 40 they are 90 for one km and 170 for three km.
            decimal acilis = app.SektorAyarOndalik("taksi_acilis_ucreti", 50m), km = app.SektorAyarOndalik("taksi_km_ucreti", 40m);
            Ekle("mesafe", "Mesafe testi (1 km)", 1m);
            Ekle("ucret", "Ücret: açılış + 1 km", Yuvarla(acilis + km, 2));
            Ekle("ucret", "Ücret: açılış + 3 km", Yuvarla(acilis + 3m * km, 2));
        }
        else if (yontem == "yuzde")
        {
            // Other percentage-based instruments get high and low flow tests with a 20-unit vessel
            // plus a minimum-quantity point, taken from min_kapasite or 2.
            decimal mmq = alet.Ondalik("min_kapasite");
            if (mmq == 0m) mmq = 2m;
            Ekle("debi_yuksek", "Qmax debide, 20 L etalon kap", 20m);
            Ekle("debi_dusuk", "Qmin debide, 20 L etalon kap", 20m);
            Ekle("mmq", "Asgari ölçülen miktar", mmq);
        }
        else Ekle("dogrusallik", "Kontrol noktası", max > 0m ? max : null);
        var satirlar = new List<Kayit>();
        // With ayarOncesi every point appears twice, first flagged 1 (before adjustment) and then
        // 0; e_degeri is filled only for tarti_e instruments.
        foreach (int once in ayarOncesi ? new[] { 1, 0 } : new[] { 0 })
            foreach (var n in noktalar)
                satirlar.Add(new Kayit { ["test_turu"] = n.Tur, ["nokta"] = n.Nokta, ["yuk"] = n.Yuk, ["ayar_oncesi"] = once, ["e_degeri"] = yontem == "tarti_e" && e > 0m ? e : null, ["mpe"] = Mpe(tur, alet, n.Tur, n.Yuk, carpan), ["gosterge"] = null, ["ek_agirlik"] = null });
        return satirlar;
    }

    /// <summary>
    /// Writes gosterge values generated from each row's MPE. Non-faulty rows deviate by mpe·oran
    /// times a factor that cycles through −1, 0, 1, −0.5, 0.5 as (i·7 mod 5 − 2)/2; the row at
    /// bozukSira deviates by 2.2·MPE so it exceeds its limit.
    /// </summary>
    public static List<Kayit> OlcumDoldur(List<Kayit> satirlar, decimal oran, int? bozukSira = null)
    {
        for (int i = 0; i < satirlar.Count; i++)
        {
            var s = satirlar[i];
            decimal mpe = s.Ondalik("mpe"), e = s.Ondalik("e_degeri");
            bool bozuk = i == bozukSira;
            decimal sapma = bozuk ? mpe * 2.2m : mpe * oran * (i * 7 % 5 - 2) / 2m;
            // Deviations are rounded to whole e steps; zero tests get no deviation unless they are
            // the faulty row. The list is changed in place and returned.
            if (e > 0m) sapma = Yuvarla(sapma / e, 0) * e;
            if (s.Metin("test_turu") == "sifir" && !bozuk) sapma = 0m;
            s["gosterge"] = Yuvarla(s.Ondalik("yuk") + sapma, 4);
        }
        return satirlar;
    }

    /// <summary>
    /// Checks that the service technician may work on this instrument category on the given day.
    /// Only the first problem found is reported: no active personnel row (the lowest id is used),
    /// category not in the comma-separated yetkili_kategoriler, or a certificate end before the
    /// date.
    /// </summary>
    public static void YetkiKontrol(Uygulama app, long kullaniciId, Kayit? tur, string tarih, bool asabilir)
    {
        if (kullaniciId == 0) throw new Hata("Servis kaydında teknisyen seçilmelidir.");
        var p = app.Db.Satir("SELECT * FROM `personel` WHERE `kullanici_id` = ? AND `aktif` = 1 ORDER BY `id`", kullaniciId);
        string kat = tur?.Metin("kategori") ?? string.Empty;
        string? sorun = null;
        if (p == null) sorun = app.KullaniciAdi(kullaniciId) + " için aktif personel / yetki kaydı yok";
        else if (kat.Length > 0 && !p.Metin("yetkili_kategoriler").Split(',').Contains(kat))
            sorun = p.Metin("ad_soyad") + ", " + Tr.TrKucuk(Kategori.TryGetValue(kat, out var ad) ? ad : kat) + " türünde yetkili değil";
        else if (p.Metin("belge_bitis").Length > 0 && string.CompareOrdinal(p.Metin("belge_bitis"), tarih) < 0)
            sorun = p.Metin("ad_soyad") + " yeterlilik belgesinin süresi " + Tr.TarihBicim(p["belge_bitis"]) + " tarihinde dolmuş";
        // Without an allowed override the save is rejected; with one, a log entry records the
        // problem and saving goes on.
        if (sorun != null && !asabilir) throw new Hata("Teknisyen yetki kilidi: " + sorun + ". Teknik sorumlu, \"Kilit aşım gerekçesi\" alanını doldurarak kaydedebilir.");
        if (sorun != null) app.KayitEkle("guncelle", "servis_kaydi", null, "Yetki kilidi gerekçeyle aşıldı: " + sorun);
    }

    /// <summary>
    /// Checks the reference standards of a service record and returns the value stored in
    /// etalon_yeterli. Up to two ids are used, with zeros dropped and duplicates merged.
    /// </summary>
    public static int EtalonKontrol(Uygulama app, Kayit k, Kayit alet, Kayit? tur, List<Kayit> satirlar, string tarih)
    {
        var etalonlar = new[] { k.Tam("etalon1_id"), k.Tam("etalon2_id") }.Where(x => x != 0).Distinct().ToList();
        bool olcumVar = satirlar.Any(r => !Cevir.NullVeyaBos(r["gosterge"]));
        // Without a standard, entered measurements on tarti_e or yuzde types are rejected;
        // otherwise the result is 0 when measurements exist and 1 when none were entered.
        if (etalonlar.Count == 0)
        {
            if (olcumVar && (tur?.MetinVeyaNull("hata_yontemi") ?? "yok") is "tarti_e" or "yuzde")
                throw new Hata("Ölçüm girilen servis kaydında kullanılan etalon (referans ekipman) seçilmelidir.");
            return olcumVar ? 0 : 1;
        }
        decimal toplamMpe = 0m;
        string birim = alet.Metin("birim");
        if (birim.Length == 0) birim = "kg";
        foreach (long id in etalonlar)
        {
            // Each chosen standard must exist, be kullanimda and have a validity end not before
            // the service date; an empty validity end also blocks.
            var etalon = app.Bul("referans_ekipman", id) ?? throw new Hata("Seçilen etalon bulunamadı.");
            if (etalon.Metin("durum") != "kullanimda")
                throw new Hata($"Etalon kilidi: {etalon.Metin("ekipman_no")} {etalon.Metin("ad")} kullanımda değil; bu etalonla servis kaydı yapılamaz.");
            if (etalon.Metin("gecerlilik_bitis").Length == 0 || string.CompareOrdinal(etalon.Metin("gecerlilik_bitis"), tarih) < 0)
            {
                string bitis = Tr.TarihBicim(etalon["gecerlilik_bitis"]);
                throw new Hata($"Etalon kilidi: {etalon.Metin("ekipman_no")} {etalon.Metin("ad")} kalibrasyon sertifikasının süresi " + (bitis.Length > 0 ? bitis : "—") + " tarihinde dolmuş; bu etalonla servis kaydı yapılamaz.");
            }
            // Standard MPEs are converted to the instrument's unit (kg when blank) and summed.
            toplamMpe += BirimCevir(etalon.Ondalik("mpe_degeri"), etalon.Metin("mpe_birim"), birim);
        }
        // For tarti_e the summed standard MPE must not exceed a third of the largest
        // after-adjustment, non-zero-test MPE: with a largest MPE of 0.01 kg, 2 g + 1 g = 0.003 kg
        // passes (1), 4 g fails (0).
        if (tur?.Metin("hata_yontemi") == "tarti_e")
        {
            decimal? enBuyuk = null;
            foreach (var s in satirlar)
                if (Cevir.Bos(s["ayar_oncesi"]) && s.Metin("test_turu") != "sifir" && !Cevir.NullVeyaBos(s["mpe"]))
                    enBuyuk = Math.Max(enBuyuk ?? 0m, s.Ondalik("mpe"));
            if (enBuyuk != null && toplamMpe > enBuyuk.Value / 3m + 0.000000000001m) return 0;
        }
        return 1;
    }

    /// <summary>
    /// Enforces seal rules on a service record. Any selected process listed in MuhurGereken needs a
    /// new seal. Once a record has a seal it cannot be swapped or cleared, since yeni 0 also
    /// differs from onceki.
    /// </summary>
    public static void MuhurKontrol(Uygulama app, Kayit k, Kayit? eski, List<string> islemler)
    {
        long yeni = k.Tam("yeni_muhur_id");
        if (islemler.Intersect(MuhurGereken).Any() && yeni == 0)
            throw new Hata("Seçilen işlemler (ayar, tamir, yazılım, tarife programlama vb.) mühürün kırılmasını gerektirir; teknisyenin zimmetinden yeni mühür seçilmelidir.");
        long onceki = eski?.Tam("yeni_muhur_id") ?? 0L;
        if (onceki != 0 && yeni != onceki)
            throw new Hata("Servis kaydına takılan mühür değiştirilemez. Hatalı kayıtta mühürü fire / iptal yapıp yeni servis kaydı açın.");
        // Only a newly attached seal is checked: it must exist, be zimmette and be assigned to
        // this record's technician. Re-saving with the same seal skips this, as that seal is
        // already kullanildi.
        if (yeni != 0 && yeni != onceki)
        {
            var m = app.Db.Satir("SELECT * FROM `muhur` WHERE `id` = ?", yeni) ?? throw new Hata("Seçilen mühür bulunamadı.");
            if (m.Metin("durum") != "zimmette")
                throw new Hata(m.Metin("muhur_no") + " numaralı mühür takılamaz (durumu: " + app.Goster("muhur", "durum", m["durum"]) + "). Yalnızca teknisyenin zimmetindeki kullanılmamış mühür seçilebilir.");
            if (m.Tam("zimmetli") != k.Tam("teknisyen"))
                throw new Hata(m.Metin("muhur_no") + " numaralı mühür " + app.KullaniciAdi(m.Tam("zimmetli")) + " zimmetinde; başka teknisyenin mührü kullanılamaz.");
        }
    }

    /// <summary>
    /// The returned card carries the service record's e and class, so MPEs are computed with the
    /// values entered on the service record.
    /// </summary>
    private static Kayit AletHesap(Kayit k, Kayit alet)
    {
        var a = alet.Kopya();
        a["e_degeri"] = k["e_degeri"];
        a["dogruluk_sinifi"] = k["dogruluk_sinifi"];
        return a;
    }

    /// <summary>
    /// Validates and completes a service record before saving. Defaults are filled in and
    /// authority, reference standards and seal are checked. The measurement rows are then judged,
    /// and the inspection-readiness and approval fields are set from that verdict.
    /// </summary>
    public static Kayit ServisOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var alet = !Cevir.Bos(k["olcu_aleti_id"]) ? app.Bul("olcu_aleti", k.Tam("olcu_aleti_id")) : null;
        if (alet == null) throw new Hata("Servis kaydı için ölçü aleti seçilmelidir.");
        var tur = app.Bul("alet_turu", alet.Tam("alet_turu_id"));
        // A technically approved record may be edited only by teknik_sorumlu; Rol also lets
        // through an administrator or a call with nobody signed in.
        if (eski != null && eski.Metin("onay_durumu") == "teknik_onayli" && !Rol(app, "teknik_sorumlu"))
            throw new Hata("Teknik onaylı servis kaydını yalnızca teknik sorumlu düzeltebilir.");
        if (Cevir.Bos(k["e_degeri"])) k["e_degeri"] = alet["e_degeri"];
        if (Cevir.Bos(k["dogruluk_sinifi"]))
        {
            string sinif = alet.Metin("dogruluk_sinifi");
            k["dogruluk_sinifi"] = sinif.Length > 0 ? sinif : tur?["varsayilan_sinif"];
        }
        string tarih = k.Metin("islem_tarihi");
        if (tarih.Length == 0) tarih = Tr.Simdi();
        string gun = Gun(tarih);
        var islemler = k.Metin("islem_turleri").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(x => x.Length > 0).ToList();
        // Overriding the authority lock needs both a non-blank reason and the teknik_sorumlu
        // check.
        bool asabilir = k.Metin("yetki_asim_gerekcesi").Trim().Length > 0 && Rol(app, "teknik_sorumlu");
        var hesapAlet = AletHesap(k, alet);
        // Rows come from the posted kalemler, else from the stored rows of an existing record,
        // else an empty list; the multiplier key defaults to kullanim.
        var satirlar = SatirlariTamamla(kalemler ?? (eski != null ? app.Kalemler("servis_kaydi", eski.Id) : new List<Kayit>()), tur, hesapAlet, Carpan(tur, k.MetinVeyaNull("mpe_carpani") ?? "kullanim"));
        // Authority is checked only for new records or when the technician or the instrument
        // changed.
        if (eski == null || eski.Tam("teknisyen") != k.Tam("teknisyen") || eski.Tam("olcu_aleti_id") != k.Tam("olcu_aleti_id"))
            YetkiKontrol(app, k.Tam("teknisyen"), tur, gun, asabilir);
        k["etalon_yeterli"] = EtalonKontrol(app, k, alet, tur, satirlar, gun);
        MuhurKontrol(app, k, eski, islemler);
        // The seal-mismatch flag is recomputed only when the found seal number changes, comparing
        // SeriNorm forms so spacing and punctuation differences do not count; otherwise the stored
        // flag is kept.
        if (eski == null || eski.Metin("eski_muhur_no") != k.Metin("eski_muhur_no"))
        {
            string takili = SeriNorm(k["eski_muhur_no"]), kayitli = SeriNorm(alet["mevcut_muhur_no"]);
            k["muhur_uyusmazligi"] = takili.Length > 0 && kayitli.Length > 0 && takili != kayitli ? 1 : 0;
        }
        else k["muhur_uyusmazligi"] = eski.Tam("muhur_uyusmazligi");
        var d = Degerlendir(satirlar);
        k["genel_sonuc"] = d.Sonuc;
        // A verdict other than uygun always clears muayeneye_hazir; an uygun verdict without a
        // repair-type process leaves it as submitted.
        if (d.Sonuc != "uygun") k["muayeneye_hazir"] = 0;
        // A passing record after ayar, tamir, tarife_programlama or yazilim, or with a broken old
        // seal, is marked ready. Its application deadline is the day plus the
        // tamir_sonrasi_basvuru_gun setting (15 by default); AletDurum reads both fields.
        bool tamirSonrasi = islemler.Intersect(TamirSonrasi).Any() || k.Metin("eski_muhur_durumu") == "kirildi";
        if (d.Sonuc == "uygun" && tamirSonrasi)
        {
            k["muayeneye_hazir"] = 1;
            k["basvuru_son_tarih"] = Tr.TarihEkle(gun, (int)app.SektorAyarTam("tamir_sonrasi_basvuru_gun", 15L), "day");
        }
        else k["basvuru_son_tarih"] = null;
        string onay = k.Metin("onay_durumu");
        if (onay.Length == 0) onay = "taslak";
        k["onay_durumu"] = onay;
        // Only a change into teknik_onayli is checked: it needs teknik_sorumlu and a verdict other
        // than eksik, and records the current user as approver. taslak clears the approver; other
        // states keep the stored approver or use the current user.
        if (onay == "teknik_onayli" && eski?.Metin("onay_durumu") != "teknik_onayli")
        {
            if (!Rol(app, "teknik_sorumlu")) throw new Hata("Servis kaydını yalnızca teknik sorumlu onaylayabilir.");
            if (d.Sonuc == "eksik") throw new Hata("Ayar sonrası ölçümleri tamamlanmamış servis kaydı onaylanamaz.");
            k["onaylayan"] = KullaniciId(app);
        }
        else if (onay == "taslak") k["onaylayan"] = null;
        else k["onaylayan"] = eski?["onaylayan"] ?? KullaniciId(app);
        return k;
    }

    /// <summary>
    /// Runs after a service record is stored. It rewrites each measurement row's e, MPE, error and
    /// pass flag, records a newly attached seal as used, and moves seal number, service date,
    /// tariff and application deadline onto the instrument card.
    /// </summary>
    public static void ServisSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        var alet = app.Bul("olcu_aleti", k.Tam("olcu_aleti_id"));
        if (alet == null) return;
        var tur = app.Bul("alet_turu", alet.Tam("alet_turu_id"));
        var hesapAlet = AletHesap(k, alet);
        foreach (var s in SatirlariTamamla(app.Kalemler("servis_kaydi", k.Id), tur, hesapAlet, Carpan(tur, k.MetinVeyaNull("mpe_carpani") ?? "kullanim")))
            app.Db.Guncelle("olcum_noktasi", new Kayit { ["e_degeri"] = s["e_degeri"], ["mpe"] = s["mpe"], ["hata"] = s["hata"] ?? 0m, ["uygun"] = Cevir.Tam(s["uygun"]) }, s.Id);
        var guncel = new Kayit();
        long muhurId = k.Tam("yeni_muhur_id");
        // Only a seal that differs from the stored one is marked kullanildi and linked to this
        // record and instrument; the record's seal position wins over the seal's own value.
        if (muhurId != 0 && muhurId != (eski?.Tam("yeni_muhur_id") ?? 0L))
        {
            var m = app.Db.Satir("SELECT * FROM `muhur` WHERE `id` = ?", muhurId);
            string konum = k.Metin("muhur_konumu");
            app.Db.Guncelle("muhur", new Kayit { ["durum"] = "kullanildi", ["servis_kaydi_id"] = k.Id, ["olcu_aleti_id"] = alet.Id, ["kullanim_tarihi"] = k["islem_tarihi"], ["muhur_konumu"] = konum.Length > 0 ? konum : m?["muhur_konumu"] }, muhurId);
            guncel["mevcut_muhur_no"] = m?["muhur_no"];
        }
        string gun = Gun(k["islem_tarihi"]);
        // The last service date only moves forward; an older record saved later leaves it as it
        // is.
        if (string.CompareOrdinal(alet.Metin("son_servis_tarihi"), gun) < 0) guncel["son_servis_tarihi"] = gun;
        if (!Cevir.Bos(k["yeni_tarife"]) && tur?.Metin("kategori") == "taksimetre") guncel["tarife_kodu"] = k["yeni_tarife"];
        if (!Cevir.Bos(k["basvuru_son_tarih"])) guncel["basvuru_son_tarih"] = k["basvuru_son_tarih"];
        // All instrument changes go in one app.Kaydet call with Sessiz set and Denetim off;
        // unchanged fields are not included in guncel.
        app.Kaydet("olcu_aleti", guncel, alet.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
    }

    /// <summary>
    /// Approved records cannot be deleted. A deleted record's seal goes back to zimmette and loses
    /// its record, instrument and use-date links, with one log entry.
    /// </summary>
    public static void ServisSilOnce(Kayit k, Uygulama app)
    {
        if (k.Metin("onay_durumu") == "teknik_onayli")
            throw new Hata("Teknik onaylı servis kaydı silinemez; gerekçeli düzeltme için teknik sorumlu kaydı güncellemelidir.");
        if (!Cevir.Bos(k["yeni_muhur_id"]))
        {
            app.Db.Guncelle("muhur", new Kayit { ["durum"] = "zimmette", ["servis_kaydi_id"] = null, ["olcu_aleti_id"] = null, ["kullanim_tarihi"] = null }, k.Tam("yeni_muhur_id"));
            app.KayitEkle("guncelle", "muhur", k.Tam("yeni_muhur_id"), "Taslak servis kaydı " + k.Metin("servis_no") + " silindi; mühür zimmete döndü.");
        }
    }

    /// <summary>
    /// Validates a seal record before saving. kullanildi is terminal here: it cannot be left, and
    /// it cannot be entered through this method, because only ServisSonra sets it through
    /// app.Db.Guncelle; a used seal's number is also frozen.
    /// </summary>
    public static Kayit MuhurOnce(Kayit m, Kayit? eski, Uygulama app)
    {
        m["muhur_no"] = Tr.TrBuyuk(m.Metin("muhur_no").Trim());
        string durum = m.Metin("durum");
        if (durum.Length == 0) durum = "depoda";
        string? onceki = eski?.MetinVeyaNull("durum");
        if (onceki == "kullanildi" && durum != "kullanildi") throw new Hata("Kullanılmış mühürün durumu değiştirilemez; mühür kullanım defterinde kalır.");
        if (durum == "kullanildi" && onceki != "kullanildi") throw new Hata("Mühür \"Kullanıldı\" durumuna yalnızca servis kaydıyla geçer.");
        if (onceki == "kullanildi" && eski != null && eski.Metin("muhur_no") != m.Metin("muhur_no")) throw new Hata("Kullanılmış mühürün numarası değiştirilemez.");
        // Entering fire, iptal or kayip needs a description and teknik_sorumlu and records the
        // approver; staying in the same loss state keeps the submitted approver, and any other
        // state clears it.
        bool kayip = durum is "fire" or "iptal" or "kayip";
        if (kayip && onceki != durum)
        {
            if (m.Metin("aciklama").Trim().Length == 0) throw new Hata("Fire, iptal ve kayıp kaydında açıklama zorunludur.");
            if (!Rol(app, "teknik_sorumlu")) throw new Hata("Fire, iptal ve kayıp kaydını yalnızca teknik sorumlu onaylayabilir.");
            m["onaylayan"] = KullaniciId(app);
        }
        else if (!kayip) m["onaylayan"] = null;
        // A seal in zimmette needs a holder. The date is set to today unless the user changed it,
        // and only when it is blank or the holder changed, so re-saving keeps the original
        // assignment date.
        if (durum == "zimmette")
        {
            if (Cevir.Bos(m["zimmetli"])) throw new Hata("Zimmetteki mühürün teknisyeni seçilmelidir.");
            bool tarihGirildi = !Cevir.Bos(m["zimmet_tarihi"]) && (eski == null || m.Metin("zimmet_tarihi") != eski.Metin("zimmet_tarihi"));
            if (!tarihGirildi && (Cevir.Bos(m["zimmet_tarihi"]) || eski != null && eski.Tam("zimmetli") != m.Tam("zimmetli")))
                m["zimmet_tarihi"] = Tr.Bugun();
        }
        else if (durum == "depoda")
        {
            m["zimmetli"] = null;
            m["zimmet_tarihi"] = null;
        }
        // For every state except kullanildi the service, instrument and use-date links are taken
        // from the stored record (null for a new seal), so the form cannot set them.
        if (durum != "kullanildi")
        {
            m["servis_kaydi_id"] = eski?["servis_kaydi_id"];
            m["olcu_aleti_id"] = eski?["olcu_aleti_id"];
            m["kullanim_tarihi"] = eski?["kullanim_tarihi"];
        }
        m["durum"] = durum;
        return m;
    }

    /// <summary>
    /// True only for a non-empty string of ASCII digits; signs, spaces and non-ASCII digits are
    /// rejected.
    /// </summary>
    private static bool RakamMi(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);

    /// <summary>
    /// Creates a numbered run of seals in depoda. The two ends may come in either order, at most
    /// 1000 numbers are allowed, and the longer input sets the zero-padded width: "0098" to "102"
    /// creates 0098 to 0102 with the prefix in front. Existing numbers are skipped and returned in
    /// Atlanan.
    /// </summary>
    public static (int Eklenen, List<string> Atlanan) MuhurTopluGiris(Uygulama app, string onek, string bas, string bit, string tur, string parti = "", string? tarih = null)
    {
        onek = Tr.TrBuyuk(onek.Trim());
        if (!RakamMi(bas) || !RakamMi(bit)) throw new Hata("Başlangıç ve bitiş numarası yalnızca rakamlardan oluşmalıdır.");
        long ilk = Cevir.Tam(bas), son = Cevir.Tam(bit);
        if (son < ilk) (ilk, son) = (son, ilk);
        if (son - ilk + 1 > 1000) throw new Hata("Tek seferde en fazla 1000 mühür girilebilir.");
        int hane = Math.Max(bas.Length, bit.Length);
        int eklenen = 0;
        var atlanan = new List<string>();
        // All inserts run inside app.Db.Islem, and a single summary log entry is written
        // afterwards instead of one per seal.
        app.Db.Islem(() =>
        {
            for (long n = ilk; n <= son; n++)
            {
                string no = onek + n.ToString(Inv).PadLeft(hane, '0');
                if (app.Db.DegerTam("SELECT `id` FROM `muhur` WHERE `muhur_no` = ?", no) != 0) atlanan.Add(no);
                else
                {
                    app.Kaydet("muhur", new Kayit { ["muhur_no"] = no, ["tur"] = tur, ["parti_no"] = parti.Length > 0 ? parti : null, ["giris_tarihi"] = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih, ["durum"] = "depoda" }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
                    eklenen++;
                }
            }
        });
        if (eklenen > 0) app.KayitEkle("ekle", "muhur", null, $"Toplu mühür girişi: {onek} {ilk}–{son}, {eklenen} adet");
        return (eklenen, atlanan);
    }

    /// <summary>
    /// Applies zimmet (depoda to a technician), iade (back to depoda) or devir (to another
    /// technician) to a numbered run, using the same range rules as MuhurTopluGiris. Seals that do
    /// not exist or are in the wrong state are listed in Atlanan rather than failing the whole run.
    /// </summary>
    public static (List<string> Islenen, List<string> Atlanan) MuhurZimmet(Uygulama app, string islem, string onek, string bas, string bit, long? kisi, string? tarih = null)
    {
        if (islem is not ("zimmet" or "iade" or "devir")) throw new Hata("Geçersiz zimmet işlemi.");
        if (islem != "iade" && (kisi ?? 0) == 0) throw new Hata("Zimmet ve devir için teknisyen seçilmelidir.");
        if (!RakamMi(bas) || !RakamMi(bit)) throw new Hata("Başlangıç ve bitiş numarası yalnızca rakamlardan oluşmalıdır.");
        onek = Tr.TrBuyuk(onek.Trim());
        long ilk = Cevir.Tam(bas), son = Cevir.Tam(bit);
        if (son < ilk) (ilk, son) = (son, ilk);
        if (son - ilk + 1 > 1000) throw new Hata("Tek seferde en fazla 1000 mühür işlenebilir.");
        int hane = Math.Max(bas.Length, bit.Length);
        var islenen = new List<string>();
        var atlanan = new List<string>();
        app.Db.Islem(() =>
        {
            for (long n = ilk; n <= son; n++)
            {
                string no = onek + n.ToString(Inv).PadLeft(hane, '0');
                var m = app.Db.Satir("SELECT * FROM `muhur` WHERE `muhur_no` = ?", no);
                // devir also skips seals already held by the target technician. m is non-null
                // whenever uygun is true, which is why m! below holds.
                bool uygun = m != null
                    && (islem == "zimmet" && m.Metin("durum") == "depoda" || islem != "zimmet" && m.Metin("durum") == "zimmette")
                    && (islem != "devir" || m.Tam("zimmetli") != (kisi ?? 0));
                if (!uygun) { atlanan.Add(no); continue; }
                var degisim = islem == "iade"
                    ? new Kayit { ["durum"] = "depoda" }
                    : new Kayit { ["durum"] = "zimmette", ["zimmetli"] = kisi, ["zimmet_tarihi"] = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih };
                app.Kaydet("muhur", degisim, m!.Tam("id"), null, new KaydetSecenek { Sessiz = true, Denetim = false });
                islenen.Add(no);
            }
        });
        // The log text names the first and last processed numbers, the count and, when given, the
        // receiving technician.
        if (islenen.Count > 0)
        {
            string ad = islem switch { "zimmet" => "Zimmet", "iade" => "İade", _ => "Devir" };
            app.KayitEkle("guncelle", "muhur", null, ad + ": " + islenen[0] + " – " + islenen[^1] + " (" + islenen.Count + " adet)" + ((kisi ?? 0) != 0 ? " → " + app.KullaniciAdi(kisi) : string.Empty));
        }
        return (islenen, atlanan);
    }

    /// <summary>
    /// Condenses seal numbers into ranges: after an ordinal sort, a number that shares the previous
    /// prefix and has the next integer extends the current range. "A1","A2","A3","B7" gives "A1–A3,
    /// B7"; equal-width numbers like those from PadLeft in the bulk methods sort into numeric
    /// order.
    /// </summary>
    public static string AralikOzeti(IEnumerable<string> numaralar)
    {
        var sirali = numaralar.OrderBy(x => x, StringComparer.Ordinal).ToList();
        var parcalar = new List<string>();
        string? bas = null, son = null;
        foreach (var no in sirali)
        {
            var (onek, sayi) = NoAyir(no);
            if (son != null)
            {
                var (sonOnek, sonSayi) = NoAyir(son);
                if (sayi != null && sonOnek == onek && sonSayi != null && sayi == sonSayi + 1) { son = no; continue; }
                parcalar.Add(bas == son ? bas! : bas + "–" + son);
            }
            bas = son = no;
        }
        if (bas != null) parcalar.Add(bas == son ? bas : bas + "–" + son);
        return string.Join(", ", parcalar);
    }

    /// <summary>
    /// Suggests a reference standard for a service record: only kullanimda equipment whose validity
    /// end is on or after today, of the types matching the category. The type names placed into the
    /// SQL come only from the fixed arrays here. Returns null when no candidate exists.
    /// </summary>
    public static long? EtalonOner(Uygulama app, Kayit? tur, Kayit alet, long teknisyen)
    {
        string kat = tur?.MetinVeyaNull("kategori") ?? "diger";
        string[] turler = kat is "akaryakit_sayaci" or "lpg_sayaci" or "olcu_kabi" ? new[] { "olcu_kabi" } : kat == "taksimetre" ? new[] { "taksimetre_test", "mesafe_olcer" } : new[] { "kutle_seti", "tekil_agirlik" };
        var adaylar = app.Db.Satirlar("SELECT * FROM `referans_ekipman` WHERE `durum` = 'kullanimda' AND `gecerlilik_bitis` >= ? AND `tur` IN ('" + string.Join("', '", turler) + "')", Tr.Bugun());
        if (adaylar.Count == 0) return null;
        string birim = alet.Metin("birim");
        // Only mass units set a required capacity, in kg; for other units the requirement is 0 and
        // every candidate counts as sufficient.
        decimal gerekenKg = birim is "g" or "kg" or "t" ? BirimCevir(alet.Ondalik("max_kapasite"), alet.Metin("birim"), "kg") : 0m;
        // Sort order: sufficient standards first, then those held by this technician, then the
        // smallest sufficient or the largest insufficient nominal. Needing 30 kg from 20, 50 and
        // 100 kg with equal holders picks 50; holding only the 100 kg standard picks that, since
        // holder ranks above size.
        var sirali = (from a in adaylar
                      let n = BirimCevir(Cevir.Ondalik(a["nominal_deger"]), a.Metin("birim"), "kg")
                      let yetYok = n < gerekenKg ? 1 : 0
                      let benim = a.Tam("zimmetli") != teknisyen ? 1 : 0
                      orderby yetYok, benim, (yetYok == 1 ? -n : n)
                      select a).ToList();
        return sirali[0].Tam("id");
    }

    /// <summary>Müşterinin fiyat grubuna göre bayi/sözleşmeli fiyat; o kolon boşsa standart.</summary>
    public static decimal Fiyat(Kayit? urun, Kayit? musteri)
    {
        // No product gives 0; bayi and sozlesmeli prices apply only when positive, otherwise the
        // list price birim_fiyat is used.
        if (urun == null) return 0m;
        string grup = musteri?.MetinVeyaNull("fiyat_grubu") ?? "standart";
        if (grup == "bayi" && urun.Ondalik("bayi_fiyat") > 0m) return urun.Ondalik("bayi_fiyat");
        if (grup == "sozlesmeli" && urun.Ondalik("sozlesmeli_fiyat") > 0m) return urun.Ondalik("sozlesmeli_fiyat");
        return urun.Ondalik("birim_fiyat");
    }

    /// <summary>
    /// Checks quote and work-order rows; null kalemler means no rows were posted and nothing is
    /// checked. Messages give the 1-based row number.
    /// </summary>
    public static void KalemKurallari(Uygulama app, Kayit ust, List<Kayit>? kalemler)
    {
        if (kalemler == null) return;
        decimal maxIskonto = app.SektorAyarOndalik("max_iskonto", 10m);
        var musteri = !Cevir.Bos(ust["musteri_id"]) ? app.Bul("musteri", ust.Tam("musteri_id")) : null;
        bool teknisyen = TeknisyenMi(app);
        for (int i = 0; i < kalemler.Count; i++)
        {
            var s = kalemler[i];
            int sira = i + 1;
            var urun = !Cevir.Bos(s["urun_hizmet_id"]) ? app.Bul("urun_hizmet", s.Tam("urun_hizmet_id")) : null;
            // A row whose product is of type harc must carry 0 % KDV.
            if (urun != null && urun.Metin("tur") == "harc" && s.Ondalik("kdv_orani") > 0m)
                throw new Hata($"{sira}. satır: harç yansıtma kalemine KDV uygulanmaz (müşteri adına ödenen harç); KDV oranını 0 yapın.");
            decimal iskonto = s.Ondalik("iskonto_yuzde");
            // Rol(app) with no roles passes only for an administrator or when nobody is signed in,
            // so others are limited to max_iskonto (10 by default) plus a 1e-9 margin.
            if (iskonto > maxIskonto + 0.000000001m && !Rol(app))
                throw new Hata($"{sira}. satır: %" + Tr.SayiKisa(maxIskonto, 4) + " üzerindeki iskonto yönetici onayı gerektirir.");
            // A technician's price must match either the customer-group price or the list price
            // within 0.005, and the technician may give no discount at all.
            if (teknisyen && urun != null)
            {
                decimal fiyat = s.Ondalik("birim_fiyat");
                if (Math.Abs(fiyat - Fiyat(urun, musteri)) > 0.005m && Math.Abs(fiyat - urun.Ondalik("birim_fiyat")) > 0.005m)
                    throw new Hata($"{sira}. satır: teknisyen fiyat listesindeki birim fiyatı değiştiremez (" + Tr.ParaBicim(Fiyat(urun, musteri), "₺") + ").");
                if (iskonto > 0m) throw new Hata($"{sira}. satır: teknisyen iskonto uygulayamaz.");
            }
        }
    }

    /// <summary>
    /// Completes a quote before saving: the validity date defaults to the quote date plus
    /// teklif_gecerlilik_gun (15), and a send time is stamped when the state is gonderildi.
    /// </summary>
    public static Kayit TeklifOnce(Kayit t, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (Cevir.Bos(t["gecerlilik_tarihi"]) && !Cevir.Bos(t["tarih"]))
            t["gecerlilik_tarihi"] = Tr.TarihEkle(t["tarih"], (int)app.SektorAyarTam("teklif_gecerlilik_gun", 15L), "day");
        if (t.Metin("durum") == "gonderildi" && Cevir.Bos(t["gonderim_zamani"])) t["gonderim_zamani"] = Tr.Simdi();
        // is_emri_id always comes from the stored quote (null for a new one), so only TeklifSonra
        // links a work order; a linked quote must stay kabul.
        t["is_emri_id"] = eski?["is_emri_id"];
        if (eski != null && !Cevir.Bos(eski["is_emri_id"]) && t.Metin("durum") != "kabul")
            throw new Hata("İş emrine dönüşmüş teklifin durumu değiştirilemez.");
        if (t.Metin("durum") != "red") t["red_nedeni"] = null;
        KalemKurallari(app, t, kalemler);
        return t;
    }

    /// <summary>
    /// After saving, an accepted quote without a work order opens one, copying the listed row
    /// fields; the type follows the quote's source and the new id is written back to the quote.
    /// </summary>
    public static void TeklifSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        if (t.Metin("durum") == "kabul" && Cevir.Bos(t["is_emri_id"]))
        {
            string[] alanlar = { "urun_hizmet_id", "olcu_aleti_id", "aciklama", "miktar", "birim_fiyat", "iskonto_yuzde", "kdv_orani" };
            var kalemler = app.Kalemler("teklif", t.Id).Select(k => k.Sec(alanlar)).ToList();
            long isEmri = app.Kaydet("is_emri", new Kayit
            {
                ["musteri_id"] = t["musteri_id"],
                ["teklif_id"] = t.Id,
                ["tur"] = t.Metin("kaynak") == "ret_sonrasi" ? "ret_sonrasi_tamir" : "periyodik_hazirlik",
                ["durum"] = "acik",
                ["talep_tarihi"] = Tr.Simdi(),
                ["notlar"] = t.Metin("teklif_no") + " numaralı teklifin kabulüyle açıldı.",
            }, null, kalemler, KaydetSecenek.SessizSecenek);
            app.Db.Guncelle("teklif", new Kayit { ["is_emri_id"] = isEmri }, t.Id);
        }
        // A new rejection, or a changed reason on a rejected quote, moves every distinct
        // instrument in its rows to baska_serviste or depoda; other reasons change nothing.
        bool yeniRed = t.Metin("durum") == "red" && (eski == null || eski.Metin("durum") != "red" || eski.MetinVeyaNull("red_nedeni") != t.MetinVeyaNull("red_nedeni"));
        string? yeniDurum = t.Metin("red_nedeni") switch { "baska_servis" => "baska_serviste", "cihaz_kullanilmiyor" => "depoda", _ => null };
        if (yeniRed && yeniDurum != null)
            foreach (long id in app.Kalemler("teklif", t.Id).Select(k => k.Tam("olcu_aleti_id")).Where(x => x != 0).Distinct())
                app.Kaydet("olcu_aleti", new Kayit { ["durum"] = yeniDurum }, id, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Validates a work order before saving. A muhasebe user editing an existing order may change
    /// only the four invoice fields. Each other field present in both versions must match as text,
    /// as numbers within 0.005, or as null against empty text; fields absent from eski are not
    /// compared.
    /// </summary>
    public static Kayit IsEmriOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (eski != null && app.Kimlik.Kullanici != null && app.Kimlik.Rol == "muhasebe")
        {
            foreach (var (alan, deger) in k)
            {
                if (alan is "fatura_durumu" or "fatura_no" or "fatura_tarihi" or "ettn" || !eski.ContainsKey(alan)) continue;
                object? eskiDeger = eski[alan];
                bool ayni = Cevir.Metin(eskiDeger) == Cevir.Metin(deger)
                    || Cevir.SayisalMi(eskiDeger) && Cevir.SayisalMi(deger) && Math.Abs(Cevir.Ondalik(eskiDeger) - Cevir.Ondalik(deger)) < 0.005m
                    || eskiDeger == null && Cevir.Metin(deger) == string.Empty;
                if (!ayni) throw new Hata("Muhasebe kullanıcısı iş emrinde yalnızca fatura durumu, fatura no, fatura tarihi ve ETTN alanlarını değiştirebilir.");
            }
        }
        string durum = k.Metin("durum");
        if (durum.Length == 0) durum = "acik";
        // Closing needs an issued invoice, and an issued invoice needs a number; this runs before
        // kesilmedi is turned into taslak_hazir below.
        if (durum == "kapandi" && k.Metin("fatura_durumu") != "kesildi")
            throw new Hata("Fatura kesilmeden iş emri kapatılamaz; önce fatura no / ETTN girin ya da durumu \"Tamamlandı\" bırakın.");
        if (k.Metin("fatura_durumu") == "kesildi" && k.Metin("fatura_no").Trim().Length == 0)
            throw new Hata("Fatura \"Kesildi\" işaretlenince e-Fatura / e-Arşiv numarası girilmelidir.");
        // Warranty work gets a deadline counted in working days through IsGunuEkle
        // (garanti_is_gunu, 20 by default) from the receipt date, else the request date, else
        // today; without warranty the deadline is cleared.
        if (!Cevir.Bos(k["garanti_kapsami"]))
        {
            string teslim = k.Metin("teslim_alma_tarihi");
            if (teslim.Length == 0) teslim = k.Metin("talep_tarihi");
            if (teslim.Length == 0) teslim = Tr.Bugun();
            string gun = Gun(teslim);
            k["teslim_alma_tarihi"] = gun;
            k["azami_bitis"] = IsGunuEkle(gun, (int)app.SektorAyarTam("garanti_is_gunu", 20L));
        }
        else k["azami_bitis"] = null;
        if (durum == "sahada" && Cevir.Bos(k["baslama_zamani"])) k["baslama_zamani"] = Tr.Simdi();
        // On completion the end time is stamped, the first completion date is kept from the stored
        // order, and an invoice not yet started becomes taslak_hazir; any other state clears the
        // completion date.
        if (durum is "tamamlandi" or "kapandi")
        {
            if (Cevir.Bos(k["bitis_zamani"])) k["bitis_zamani"] = Tr.Simdi();
            string tamam = eski?.Metin("tamamlanma_tarihi") ?? string.Empty;
            k["tamamlanma_tarihi"] = tamam.Length > 0 ? tamam : Gun(k["bitis_zamani"]);
            if (k.Metin("fatura_durumu") == "kesilmedi" || Cevir.Bos(k["fatura_durumu"])) k["fatura_durumu"] = "taslak_hazir";
        }
        else k["tamamlanma_tarihi"] = null;
        // Duration is in whole minutes, rounded half away from zero and never negative: 89.5
        // minutes is stored as 90.
        if (!Cevir.Bos(k["baslama_zamani"]) && !Cevir.Bos(k["bitis_zamani"]))
        {
            DateTime? basZ = Cevir.Tarih(k["baslama_zamani"]), bitZ = Cevir.Tarih(k["bitis_zamani"]);
            if (basZ != null && bitZ != null)
                k["sure_dk"] = Math.Max(0L, (long)Math.Round((bitZ.Value - basZ.Value).TotalSeconds / 60d, MidpointRounding.AwayFromZero));
        }
        if (durum == "planlandi" && Cevir.Bos(k["planlanan_tarih"])) throw new Hata("Planlanan iş emri için planlanan tarih girilmelidir.");
        k["durum"] = durum;
        KalemKurallari(app, k, kalemler);
        return k;
    }

    /// <summary>
    /// Balance is the sum of completed and closed work orders minus all payments, rounded to two
    /// decimals; positive means the customer owes.
    /// </summary>
    public static decimal MusteriBakiye(Uygulama app, long id)
    {
        decimal borc = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`), 0) FROM `is_emri` WHERE `musteri_id` = ? AND `durum` IN ('tamamlandi', 'kapandi')", id);
        decimal tahsilat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `musteri_id` = ?", id);
        return Yuvarla(borc - tahsilat, 2);
    }

    /// <summary>
    /// Validates an inspection application before saving. Each instrument is handled once, and only
    /// instruments not already on the stored application must pass BasvuruyaUygun and be absent
    /// from other open applications. Kurum and district mismatches raise a warning, not an error.
    /// </summary>
    public static Kayit BasvuruOnce(Kayit b, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (eski != null && eski.Metin("durum") == "sonuclar_islendi" && !Rol(app, "teknik_sorumlu"))
            throw new Hata("Sonuçları işlenmiş başvuruyu yalnızca teknik sorumlu düzeltebilir.");
        var eskiKalemler = eski != null ? app.Kalemler("muayene_basvuru", eski.Id) : new List<Kayit>();
        var satirlar = kalemler ?? eskiKalemler;
        var eskiAletler = eskiKalemler.Select(r => r.Tam("olcu_aleti_id")).ToHashSet();
        var gorulen = new HashSet<long>();
        var uyusmayan = new List<string>();
        foreach (var s in satirlar)
        {
            long id = s.Tam("olcu_aleti_id");
            if (!gorulen.Add(id)) continue;
            var alet = app.Bul("olcu_aleti", id) ?? throw new Hata("Başvuru kalemindeki alet bulunamadı.");
            if (!eskiAletler.Contains(id))
            {
                if (!BasvuruyaUygun(app, alet))
                    throw new Hata(alet.Metin("alet_no") + " (SN " + alet.Metin("seri_no") + ") başvuruya eklenemez: vadesi yaklaşmamış ve muayeneye hazır servis kaydı yok.");
                // Parameter order matches the placeholders: instrument id, the four AcikBasvuru
                // states, then this application's id (0 when new) so it does not match itself.
                var p = new List<object> { id };
                p.AddRange(AcikBasvuru);
                p.Add(eski?.Id ?? 0L);
                string? acik = app.Db.DegerMetin("SELECT b.`basvuru_no` FROM `basvuru_kalem` k JOIN `muayene_basvuru` b ON b.`id` = k.`muayene_basvuru_id` WHERE k.`olcu_aleti_id` = ? AND b.`durum` IN (?, ?, ?, ?) AND b.`id` <> ? LIMIT 1", p.ToArray());
                if (!string.IsNullOrEmpty(acik))
                    throw new Hata($"{alet.Metin("alet_no")} (SN {alet.Metin("seri_no")}) zaten {acik} numaralı açık başvuruda.");
            }
            var tur = app.Bul("alet_turu", alet.Tam("alet_turu_id"));
            // The district is compared only when there is no kurum mismatch; at most eight
            // mismatches are named in the warning.
            if (tur != null && !Cevir.Bos(b["muayene_kurumu"]) && tur.Metin("muayene_kurumu") != b.Metin("muayene_kurumu"))
            {
                string kurum = tur.Metin("muayene_kurumu");
                uyusmayan.Add(alet.Metin("alet_no") + " (" + (Kurum.TryGetValue(kurum, out var ad) ? ad : kurum) + ")");
            }
            else if (!Cevir.Bos(b["ilce"]) && !Cevir.Bos(alet["ilce"]) && Tr.TrKucuk(alet.Metin("ilce")) != Tr.TrKucuk(b.Metin("ilce")))
                uyusmayan.Add(alet.Metin("alet_no") + " (" + alet.Metin("ilce") + ")");
        }
        if (uyusmayan.Count > 0)
            app.Bildir("uyari", "Kurum / ilçe uyuşmazlığı olan aletler: " + string.Join(", ", uyusmayan.Take(8)) + ". Başvuruyu kontrol edin.");
        // Once no row is still waiting (an empty result counts as bekliyor) the application
        // becomes sonuclar_islendi, and a pending row moves it back to muayene_yapildi; iptal
        // applications keep their state.
        if (satirlar.Count > 0 && b.Metin("durum") != "iptal")
        {
            if (satirlar.Count(r => (r.Metin("sonuc").Length > 0 ? r.Metin("sonuc") : "bekliyor") == "bekliyor") == 0) b["durum"] = "sonuclar_islendi";
            else if (b.Metin("durum") == "sonuclar_islendi") b["durum"] = "muayene_yapildi";
        }
        return b;
    }

    /// <summary>
    /// Runs after an application is stored. Duplicate instrument rows are removed, keeping the
    /// first returned, and the fee total is recomputed. Each decided row's result is then applied
    /// to its instrument.
    /// </summary>
    public static void BasvuruSonra(Kayit b, Kayit? eski, Uygulama app)
    {
        var gorulen = new HashSet<long>();
        int silinen = 0;
        foreach (var s in app.Kalemler("muayene_basvuru", b.Id))
        {
            if (!gorulen.Add(s.Tam("olcu_aleti_id")))
            {
                app.Db.SilId("basvuru_kalem", s.Id);
                silinen++;
            }
        }
        if (silinen > 0)
        {
            app.Db.Guncelle("muayene_basvuru", new Kayit { ["harc_toplam"] = app.Db.DegerOndalik("SELECT COALESCE(SUM(`harc`), 0) FROM `basvuru_kalem` WHERE `muayene_basvuru_id` = ?", b.Id) }, b.Id);
            app.Bildir("uyari", $"Başvuruda iki kez yazılan {silinen} alet satırı tekilleştirildi.");
        }
        foreach (var s in app.Kalemler("muayene_basvuru", b.Id))
        {
            string sonuc = s.MetinVeyaNull("sonuc") ?? "bekliyor";
            if (sonuc is not ("uygun" or "ret")) continue;
            var alet = app.Bul("olcu_aleti", s.Tam("olcu_aleti_id"));
            if (alet == null) continue;
            // The inspection date falls back to the appointment date, then today, and only its day
            // part is stored on the row.
            string tarih = s.Metin("muayene_tarihi");
            if (tarih.Length == 0) tarih = b.Metin("randevu_tarihi");
            if (tarih.Length == 0) tarih = Tr.Bugun();
            string gun = Gun(tarih);
            var degisim = new Kayit();
            if (s.MetinVeyaNull("muayene_tarihi") != gun) degisim["muayene_tarihi"] = gun;
            if (sonuc == "uygun")
            {
                // A passing row fixes the stamp year (from the row or from the date) and updates
                // the card's last inspection and stamp year, turning arizali into aktif. This
                // happens only when the date differs or the card is in tamir_sonrasi or ret.
                long yil = !Cevir.Bos(s["damga_yili"]) ? Cevir.Tam(s["damga_yili"]) : Cevir.Tam(gun[..4]);
                if (Cevir.Bos(s["damga_yili"])) degisim["damga_yili"] = yil.ToString(Inv);
                if (degisim.Count > 0) app.Db.Guncelle("basvuru_kalem", degisim, s.Id);
                if (alet.Metin("son_muayene_tarihi") != gun || alet.Metin("muayene_durumu") is "tamir_sonrasi" or "ret")
                    app.Kaydet("olcu_aleti", new Kayit { ["son_muayene_tarihi"] = gun, ["son_damga_yili"] = yil.ToString(Inv), ["durum"] = alet.Metin("durum") == "arizali" ? "aktif" : alet["durum"] }, alet.Id, null, KaydetSecenek.SessizSecenek);
            }
            else
            {
                if (degisim.Count > 0) app.Db.Guncelle("basvuru_kalem", degisim, s.Id);
                // The first processing of a rejection marks the instrument arizali and opens an
                // urgent repair work order; storing its id on the row stops a repeat. Later saves
                // only send an empty change set through app.Kaydet when the card's status is not
                // already ret or tamir_sonrasi.
                if (Cevir.Bos(s["ret_is_emri_id"]))
                {
                    app.Kaydet("olcu_aleti", new Kayit { ["durum"] = "arizali" }, alet.Id, null, KaydetSecenek.SessizSecenek);
                    string neden = s.Metin("ret_nedeni");
                    long isEmri = app.Kaydet("is_emri", new Kayit
                    {
                        ["musteri_id"] = alet["musteri_id"],
                        ["tur"] = "ret_sonrasi_tamir",
                        ["durum"] = "acik",
                        ["oncelik"] = "acil",
                        ["talep_tarihi"] = Tr.Simdi(),
                        ["notlar"] = $"{b.Metin("basvuru_no")} başvurusunda ret: {alet.Metin("alet_no")} / SN {alet.Metin("seri_no")}. Ret nedeni: " + (neden.Length > 0 ? neden : "belirtilmedi") + ".",
                    }, null, null, KaydetSecenek.SessizSecenek);
                    app.Db.Guncelle("basvuru_kalem", new Kayit { ["ret_is_emri_id"] = isEmri }, s.Id);
                }
                else if (alet.Metin("muayene_durumu") != "ret" && alet.Metin("muayene_durumu") != "tamir_sonrasi")
                    app.Kaydet("olcu_aleti", new Kayit(), alet.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
            }
        }
    }

    /// <summary>
    /// Commercial messages over sms, eposta or whatsapp are refused when the customer has opted
    /// out, or is not a merchant and has given no consent. A missing customer record skips both
    /// checks. The sender defaults to the current user.
    /// </summary>
    public static Kayit IletiKontrol(Kayit h, Kayit? eski, Uygulama app)
    {
        if (h.Metin("ileti_niteligi") == "ticari" && h.Metin("kanal") is "sms" or "eposta" or "whatsapp")
        {
            var m = !Cevir.Bos(h["musteri_id"]) ? app.Bul("musteri", h.Tam("musteri_id")) : null;
            if (m != null && !Cevir.Bos(m["ticari_ileti_ret"]))
                throw new Hata("Müşteri ticari elektronik ileti almayı reddetmiş (ret hakkı kullanılmış); teklif ya da fiyat içeren ileti gönderilemez. Fiyatsız yasal muayene hatırlatması \"Bilgilendirme\" olarak gönderilebilir.");
            if (m != null && Cevir.Bos(m["tacir_mi"]) && Cevir.Bos(m["ticari_ileti_onay"]))
                throw new Hata("Gerçek kişi müşteriden ticari ileti onayı alınmamış (6563 sayılı Kanun). Önce onay alın ya da iletiyi fiyatsız \"Bilgilendirme\" olarak gönderin.");
        }
        if (Cevir.Bos(h["gonderen"])) h["gonderen"] = KullaniciId(app);
        return h;
    }

    /// <summary>
    /// Returns null when the number from Tr.TelefonUluslararasi is shorter than 11 characters; the
    /// message is percent-encoded with Uri.EscapeDataString.
    /// </summary>
    public static string? WaLink(string? tel, string mesaj)
    {
        string no = Tr.TelefonUluslararasi(tel ?? string.Empty);
        return no.Length < 11 ? null : "https://wa.me/" + no + "?text=" + Uri.EscapeDataString(mesaj);
    }

    /// <summary>
    /// Fills the reminder template from the sector setting, falling back to WaSablon when it is
    /// blank. {adet} counts every instrument passed in, while {tarih} is the earliest non-empty due
    /// date or "—"; the final Trim drops spacing left by an empty phone.
    /// </summary>
    public static string WaMesaj(Uygulama app, Kayit musteri, IEnumerable<Kayit> aletler)
    {
        string sablon = app.SektorAyarMetin("wa_sablon", WaSablon);
        if (sablon.Trim().Length == 0) sablon = WaSablon;
        var liste = aletler.ToList();
        var vadeler = liste.Select(a => a.Metin("sonraki_muayene_tarihi")).Where(x => x.Length > 0).OrderBy(x => x, StringComparer.Ordinal).ToList();
        string yetkili = musteri.Metin("yetkili_kisi");
        var degerler = new Dictionary<string, string>
        {
            ["{musteri}"] = yetkili.Length > 0 ? yetkili : musteri.Metin("unvan"),
            ["{adet}"] = liste.Count.ToString(Inv),
            ["{tarih}"] = vadeler.Count > 0 ? Tr.TarihBicim(vadeler[0]) : "—",
            ["{firma}"] = Cevir.Metin(app.Ayar("firma_adi", "")),
            ["{telefon}"] = Cevir.Metin(app.Ayar("firma_telefon", "")),
        };
        return Degistir(sablon, degerler).Trim();
    }

    /// <summary>
    /// Replaces placeholders in one left-to-right pass, trying longer keys first at each position
    /// so a key that is a prefix of another cannot cut it short. Inserted values are not rescanned,
    /// so a customer name containing "{adet}" stays literal; empty keys are ignored.
    /// </summary>
    public static string Degistir(string s, IReadOnlyDictionary<string, string> degerler)
    {
        var sb = new StringBuilder();
        var anahtarlar = degerler.Keys.OrderByDescending(k => k.Length).ToList();
        int i = 0;
        while (i < s.Length)
        {
            bool bulundu = false;
            foreach (var k in anahtarlar)
            {
                if (k.Length > 0 && string.CompareOrdinal(s, i, k, 0, k.Length) == 0)
                {
                    sb.Append(degerler[k]);
                    i += k.Length;
                    bulundu = true;
                    break;
                }
            }
            if (!bulundu) sb.Append(s[i++]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// No due date gives diger. Day differences below 0, up to 30 and up to 60 map to gecikme,
    /// vade_30 and vade_60; anything larger, including over 90, is vade_90.
    /// </summary>
    public static string HatirlatmaTuru(string? vade)
    {
        if (string.IsNullOrEmpty(vade)) return "diger";
        int gun = Tr.GunFarki(Tr.Bugun(), vade);
        return gun < 0 ? "gecikme" : gun <= 30 ? "vade_30" : gun <= 60 ? "vade_60" : "vade_90";
    }

    /// <summary>
    /// Types returned by app.Listele sorted by name, keyed by Id for lookups in AletCiro callers.
    /// </summary>
    public static OrderedDictionary<long, Kayit> AletTurleri(Uygulama app)
    {
        var sonuc = new OrderedDictionary<long, Kayit>();
        foreach (var t in app.Listele("alet_turu", new Kosul(), "ad ASC", null, 0)) sonuc[t.Id] = t;
        return sonuc;
    }

    /// <summary>
    /// Expected revenue per instrument: the type's servis_ucreti when positive, else the list price
    /// of its linked service, else 0.
    /// </summary>
    public static decimal AletCiro(Uygulama app, Kayit? t)
    {
        if (t == null) return 0m;
        if (t.Ondalik("servis_ucreti") > 0m) return t.Ondalik("servis_ucreti");
        var hizmet = !Cevir.Bos(t["servis_hizmet_id"]) ? app.Bul("urun_hizmet", t.Tam("servis_hizmet_id")) : null;
        return hizmet?.Ondalik("birim_fiyat") ?? 0m;
    }

    /// <summary>
    /// Groups instruments due within the filter window by customer, in order of each customer's
    /// first due date. Pumps are excluded by kayit_tipi. The lower bound applies only when Gecikmis
    /// is false, so overdue instruments appear only on request.
    /// </summary>
    public static OrderedDictionary<long, RadarGrubu> Radar(Uygulama app, RadarSuzgeci f)
    {
        var kosul = new Kosul
        {
            ["kayit_tipi"] = "alet",
            ["durum"] = new[] { "aktif", "arizali" },
            ["muayene_durumu"] = new[] { "gecerli", "yaklasan", "gecikmis", "ret", "tamir_sonrasi" },
            ["sonraki_muayene_tarihi <="] = f.Bit,
        };
        if (!f.Gecikmis) kosul["sonraki_muayene_tarihi >="] = f.Bas;
        if (f.AletTuru != 0) kosul["alet_turu_id"] = f.AletTuru;
        if (f.Musteri != 0) kosul["musteri_id"] = f.Musteri;
        if (f.Ilce.Length > 0) kosul["ilce"] = f.Ilce;
        var turler = AletTurleri(app);
        var gruplar = new OrderedDictionary<long, RadarGrubu?>();
        foreach (var a in app.Listele("olcu_aleti", kosul, "sonraki_muayene_tarihi ASC", null, 0))
        {
            long mid = a.Tam("musteri_id");
            // Each customer is looked up once; a missing customer or a different customer type is
            // cached as null, so its later instruments are skipped without another lookup, and
            // nulls are dropped at the end.
            if (!gruplar.ContainsKey(mid))
            {
                var m = app.Bul("musteri", mid);
                gruplar[mid] = m == null || f.MusteriTuru.Length > 0 && m.Metin("musteri_turu") != f.MusteriTuru ? null : new RadarGrubu(m);
            }
            var grup = gruplar[mid];
            if (grup == null) continue;
            grup.Aletler.Add(a);
            grup.Ciro += AletCiro(app, turler.GetValueOrDefault(a.Tam("alet_turu_id")));
        }
        var sonuc = new OrderedDictionary<long, RadarGrubu>();
        foreach (var (mid, grup) in gruplar)
            if (grup != null) sonuc[mid] = grup;
        return sonuc;
    }

    /// <summary>
    /// Creates one draft quote per customer for the given instruments. Instruments already on a
    /// taslak or gonderildi quote are skipped and counted. Service lines use the customer's price
    /// for the linked service, or the type's servis_ucreti.
    /// </summary>
    public static (List<long> Teklifler, int Atlanan) TopluTeklif(Uygulama app, IEnumerable<Kayit> aletler, string kaynak = "vade_radari", string? tarih = null)
    {
        var acikta = app.Db.KolonTam("SELECT DISTINCT k.`olcu_aleti_id` FROM `teklif_kalem` k JOIN `teklif` t ON t.`id` = k.`teklif_id` WHERE t.`durum` IN ('taslak', 'gonderildi') AND k.`olcu_aleti_id` IS NOT NULL").ToHashSet();
        var musteriler = new OrderedDictionary<long, List<Kayit>>();
        int atlanan = 0;
        foreach (var a in aletler)
        {
            if (acikta.Contains(a.Id)) { atlanan++; continue; }
            long mid = a.Tam("musteri_id");
            if (!musteriler.TryGetValue(mid, out var grup)) musteriler[mid] = grup = new List<Kayit>();
            grup.Add(a);
        }
        // The first active harc product supplies the product id for fee lines; when none exists
        // those lines carry a null product.
        var harc = app.Listele("urun_hizmet", new Kosul { ["tur"] = "harc", ["aktif"] = 1 }, "id ASC", 1, 0).FirstOrDefault();
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        var teklifler = new List<long>();
        foreach (var (mid, liste) in musteriler)
        {
            var musteri = app.Bul("musteri", mid);
            var kalemler = new List<Kayit>();
            var harclar = new OrderedDictionary<long, (string Ad, int Adet, decimal Tutar)>();
            foreach (var a in liste)
            {
                var tur = app.Bul("alet_turu", a.Tam("alet_turu_id"));
                var hizmet = tur != null && !Cevir.Bos(tur["servis_hizmet_id"]) ? app.Bul("urun_hizmet", tur.Tam("servis_hizmet_id")) : null;
                kalemler.Add(new Kayit
                {
                    ["urun_hizmet_id"] = hizmet?.Id,
                    ["olcu_aleti_id"] = a.Id,
                    ["aciklama"] = (tur?.MetinVeyaNull("ad") ?? "Ölçü aleti") + " periyodik muayene hazırlığı — " + a.Metin("alet_no") + " / SN " + a.Metin("seri_no") + (!Cevir.Bos(a["sube_adi"]) ? " (" + a.Metin("sube_adi") + ")" : string.Empty),
                    ["miktar"] = 1,
                    ["birim_fiyat"] = hizmet != null ? Fiyat(hizmet, musteri) : tur?.Ondalik("servis_ucreti") ?? 0m,
                    ["iskonto_yuzde"] = 0,
                    ["kdv_orani"] = hizmet != null ? hizmet.Ondalik("kdv_orani") : app.SektorAyarOndalik("kdv_orani", 20m),
                });
                if (tur != null && tur.Ondalik("muayene_harci") > 0m)
                {
                    // The tuple is a value copy, so the incremented count has to be written back
                    // into harclar; fees are grouped per instrument type as count × the type's
                    // fee.
                    var sayac = harclar.TryGetValue(tur.Id, out var mevcut) ? mevcut : (Ad: tur.Metin("ad"), Adet: 0, Tutar: tur.Ondalik("muayene_harci"));
                    sayac.Adet++;
                    harclar[tur.Id] = sayac;
                }
            }
            // Fee lines keep 0 % KDV, the rate KalemKurallari requires for harc products.
            foreach (var harcKalem in harclar.Values)
                kalemler.Add(new Kayit { ["urun_hizmet_id"] = harc?.Id, ["olcu_aleti_id"] = null, ["aciklama"] = "Muayene harcı (müşteri adına yatırılır) — " + harcKalem.Ad, ["miktar"] = harcKalem.Adet, ["birim_fiyat"] = harcKalem.Tutar, ["iskonto_yuzde"] = 0, ["kdv_orani"] = 0 });
            teklifler.Add(app.Kaydet("teklif", new Kayit
            {
                ["musteri_id"] = mid,
                ["tarih"] = tarih,
                ["gecerlilik_tarihi"] = Tr.TarihEkle(tarih, (int)app.SektorAyarTam("teklif_gecerlilik_gun", 15L), "day"),
                ["kaynak"] = kaynak,
                ["durum"] = "taslak",
                ["notlar"] = "Vade radarından toplu oluşturuldu (" + liste.Count.ToString(Inv) + " alet).",
            }, null, kalemler, KaydetSecenek.SessizSecenek));
        }
        return (teklifler, atlanan);
    }

    /// <summary>
    /// Reports how instruments due within [bas, bit] moved through reminder, quote, service and
    /// inspection. An instrument falls in when its current or previous due date is in the range;
    /// the previous one is preferred when inside it, so renewed instruments are judged by the due
    /// date that put them there.
    /// </summary>
    public static DonusumSonucu Donusum(Uygulama app, string bas, string bit)
    {
        var sonuc = new DonusumSonucu();
        var turler = AletTurleri(app);
        var musteriler = new Dictionary<long, Kayit?>();
        string bugun = Tr.Bugun();
        string riskEsik = Tr.TarihEkle(bugun, -120, "day");
        foreach (var a in app.Db.Satirlar("SELECT * FROM `olcu_aleti` WHERE `kayit_tipi` = 'alet' AND `durum` <> 'hurda' AND ((`sonraki_muayene_tarihi` >= ? AND `sonraki_muayene_tarihi` <= ?) OR (`onceki_vade` >= ? AND `onceki_vade` <= ?)) ORDER BY `sonraki_muayene_tarihi`", bas, bit, bas, bit))
        {
            string onceki = a.Metin("onceki_vade");
            string vade = onceki.Length > 0 && string.CompareOrdinal(onceki, bas) >= 0 && string.CompareOrdinal(onceki, bit) <= 0 ? onceki : a.Metin("sonraki_muayene_tarihi");
            // pencere and riskEsik come from Tr.TarihEkle with an offset of -120 "day", from the
            // due date and from today respectively.
            string pencere = Tr.TarihEkle(vade, -120, "day");
            long mid = a.Tam("musteri_id");
            if (!musteriler.ContainsKey(mid)) musteriler[mid] = app.Bul("musteri", mid);
            long id = a.Tam("id");
            // Reminders are counted per customer, while quotes and service records are counted per
            // instrument; uygun means the last inspection is on or after the window start.
            bool hatirlatildi = app.Db.DegerTam("SELECT COUNT(*) FROM `hatirlatma` WHERE `musteri_id` = ? AND `gonderim_zamani` >= ?", mid, pencere) > 0;
            bool teklifVar = app.Db.DegerTam("SELECT COUNT(*) FROM `teklif_kalem` k JOIN `teklif` t ON t.`id` = k.`teklif_id` WHERE k.`olcu_aleti_id` = ? AND t.`tarih` >= ?", id, pencere) > 0;
            bool servisVar = app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `olcu_aleti_id` = ? AND `islem_tarihi` >= ?", id, pencere) > 0;
            string son = a.Metin("son_muayene_tarihi");
            bool uygun = son.Length > 0 && string.CompareOrdinal(son, pencere) >= 0;
            bool baska = a.Metin("durum") == "baska_serviste";
            // An instrument is at risk when not inspected, not elsewhere and not in storage, when
            // Tr.GunFarki(due date, today) exceeds 60, and when neither a customer reminder nor a
            // service record exists since riskEsik. Risky and baska_serviste instruments add their
            // revenue to KayipCiro.
            bool risk = !uygun && !baska && a.Metin("durum") != "depoda" && Tr.GunFarki(vade, bugun) > 60
                && app.Db.DegerTam("SELECT COUNT(*) FROM `hatirlatma` WHERE `musteri_id` = ? AND `gonderim_zamani` >= ?", mid, riskEsik) == 0
                && app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `olcu_aleti_id` = ? AND `islem_tarihi` >= ?", id, riskEsik) == 0;
            decimal ciro = AletCiro(app, turler.GetValueOrDefault(a.Tam("alet_turu_id")));
            sonuc.Gelen++;
            sonuc.Hatirlatilan += hatirlatildi ? 1 : 0;
            sonuc.Teklif += teklifVar ? 1 : 0;
            sonuc.Servis += servisVar ? 1 : 0;
            sonuc.Uygun += uygun ? 1 : 0;
            sonuc.BaskaServis += baska ? 1 : 0;
            if (baska || risk) sonuc.KayipCiro += ciro;
            if (risk) sonuc.Risk.Add(new RiskliAlet(a, vade, ciro));
            string musteriTuru = musteriler[mid]?.MetinVeyaNull("musteri_turu") ?? "diger";
            string ilce = a.Metin("ilce");
            // The same counters are updated in the district and customer-type breakdowns; Kirilim
            // is a class, so changes through kirilim stay in the table. An empty district is
            // grouped as "—" and a missing customer type as diger.
            foreach (var (tablo, anahtar) in new[] { (sonuc.Ilce, ilce.Length > 0 ? ilce : "—"), (sonuc.MusteriTuru, musteriTuru) })
            {
                if (!tablo.TryGetValue(anahtar, out var kirilim)) tablo[anahtar] = kirilim = new Kirilim();
                kirilim.Gelen++;
                kirilim.Uygun += uygun ? 1 : 0;
                kirilim.Kayip += baska || risk ? 1 : 0;
                kirilim.KayipCiro += baska || risk ? ciro : 0m;
            }
        }
        return sonuc;
    }

    /// <summary>
    /// Counts instruments and revenue in an overdue bucket and twelve monthly buckets keyed
    /// "yyyy-MM"; the current month's bucket starts today rather than on the 1st.
    /// </summary>
    public static OrderedDictionary<string, SeritKutusu> VadeSeridi(Uygulama app)
    {
        string bugun = Tr.Bugun();
        var ayBasi = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1);
        var kutular = new OrderedDictionary<string, SeritKutusu>
        {
            ["gecikmis"] = new SeritKutusu { Etiket = "Gecikmiş", Bas = Tr.TarihEkle(bugun, -730, "day"), Bit = Tr.TarihEkle(bugun, -1, "day"), Gecmis = true },
        };
        for (int i = 0; i < 12; i++)
        {
            var ay = ayBasi.AddMonths(i);
            string ilkGun = TarihYaz(ay);
            kutular[ilkGun[..7]] = new SeritKutusu { Etiket = AyEtiketi(ilkGun), Bas = i == 0 ? bugun : ilkGun, Bit = TarihYaz(ay.AddMonths(1).AddDays(-1)), Gecmis = false };
        }
        // Instruments due after the last day of the twelfth month are excluded; anything due
        // before today lands in gecikmis however old it is.
        string sinir = TarihYaz(ayBasi.AddMonths(12).AddDays(-1));
        var turler = AletTurleri(app);
        foreach (var a in app.Db.Satirlar("SELECT `sonraki_muayene_tarihi`, `alet_turu_id` FROM `olcu_aleti` WHERE `kayit_tipi` = 'alet' AND `durum` IN ('aktif', 'arizali') AND `muayene_durumu` IN ('gecerli', 'yaklasan', 'gecikmis', 'ret', 'tamir_sonrasi') AND `sonraki_muayene_tarihi` IS NOT NULL AND `sonraki_muayene_tarihi` <= ?", sinir))
        {
            string vade = a.Metin("sonraki_muayene_tarihi");
            string anahtar = string.CompareOrdinal(vade, bugun) < 0 ? "gecikmis" : vade[..7];
            if (kutular.TryGetValue(anahtar, out var kutu))
            {
                kutu.Adet++;
                kutu.Ciro += AletCiro(app, turler.GetValueOrDefault(a.Tam("alet_turu_id")));
            }
        }
        return kutular;
    }

    /// <summary>
    /// Numbers and dates are formatted with the invariant culture so stored texts do not depend on
    /// the server culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Category codes and labels; YetkiKontrol uses the labels in messages, and TestNoktalari and
    /// EtalonOner branch on the codes.
    /// </summary>
    public static readonly OrderedDictionary<string, string> Kategori = new()
    {
        ["tarti"] = "Tartı aleti (otomatik olmayan)",
        ["kopru_kantari"] = "Köprü kantarı",
        ["hayvan_kantari"] = "Hayvan kantarı",
        ["akaryakit_sayaci"] = "Akaryakıt sayacı",
        ["lpg_sayaci"] = "LPG sayacı",
        ["taksimetre"] = "Taksimetre",
        ["olcu_kabi"] = "Hacim ölçü kabı",
        ["diger"] = "Diğer",
    };

    /// <summary>
    /// Display names for accuracy classes; i to iiii are the codes MpeTarti switches on.
    /// </summary>
    public static readonly Dictionary<string, string> Sinif = new() { ["i"] = "I", ["ii"] = "II", ["iii"] = "III", ["iiii"] = "IIII", ["k05"] = "0,5", ["k10"] = "1,0" };

    public static readonly Dictionary<string, string> Kurum = new()
    {
        ["il_mudurlugu"] = "Sanayi ve Teknoloji İl Müdürlüğü",
        ["belediye"] = "Belediye ölçü ayar memurluğu",
        ["yetkili_kurulus"] = "Yetkili muayene kuruluşu",
    };

    /// <summary>
    /// Has a label for each of the seven codes AletDurum can return.
    /// </summary>
    public static readonly Dictionary<string, string> MuayeneDurum = new()
    {
        ["gecerli"] = "Geçerli",
        ["yaklasan"] = "Vadesi yaklaşıyor",
        ["gecikmis"] = "Gecikmiş",
        ["tamir_sonrasi"] = "Tamir sonrası başvuru bekliyor",
        ["ret"] = "Muayenede ret",
        ["bilinmiyor"] = "Vade bilinmiyor",
        ["muayene_disi"] = "Takip dışı",
    };

    /// <summary>
    /// Colours keyed by the same status codes; DurumRengi uses gri for anything else.
    /// </summary>
    public static readonly Dictionary<string, string> MuayeneRenk = new()
    {
        ["gecerli"] = "yesil",
        ["yaklasan"] = "sari",
        ["gecikmis"] = "kirmizi",
        ["tamir_sonrasi"] = "mor",
        ["ret"] = "turuncu",
        ["bilinmiyor"] = "gri",
        ["muayene_disi"] = "gri",
    };

    /// <summary>
    /// Higher weight means more urgent; PompaOzet keeps the highest-weight child status, so
    /// gecikmis outranks everything and muayene_disi nothing.
    /// </summary>
    public static readonly Dictionary<string, int> DurumAgirlik = new()
    {
        ["gecikmis"] = 6,
        ["ret"] = 5,
        ["tamir_sonrasi"] = 4,
        ["yaklasan"] = 3,
        ["bilinmiyor"] = 2,
        ["gecerli"] = 1,
        ["muayene_disi"] = 0,
    };

    /// <summary>
    /// Labels for the codes stored comma-separated in islem_turleri.
    /// </summary>
    public static readonly Dictionary<string, string> IslemTurleri = new()
    {
        ["kontrol"] = "Kontrol",
        ["ayar"] = "Ayar",
        ["tamir"] = "Tamir",
        ["parca_degisimi"] = "Parça değişimi",
        ["yazilim"] = "Yazılım güncelleme",
        ["tarife_programlama"] = "Tarife programlama",
        ["kurulum"] = "Kurulum",
        ["muhur_yenileme"] = "Mühür yenileme",
    };

    /// <summary>
    /// Every process code except kontrol; any one of them on a service record requires a new seal
    /// in MuhurKontrol.
    /// </summary>
    public static readonly string[] MuhurGereken = { "ayar", "tamir", "parca_degisimi", "yazilim", "tarife_programlama", "kurulum", "muhur_yenileme" };
    /// <summary>
    /// A passing service with any of these processes becomes ready for inspection with an
    /// application deadline in ServisOnce.
    /// </summary>
    public static readonly string[] TamirSonrasi = { "ayar", "tamir", "tarife_programlama", "yazilim" };

    /// <summary>
    /// Labels for each test_turu code that TestNoktalari produces.
    /// </summary>
    public static readonly Dictionary<string, string> TestTuru = new()
    {
        ["sifir"] = "Sıfır / dara",
        ["dogrusallik"] = "Doğrusallık",
        ["eksantrik"] = "Eksantrik",
        ["tekrarlanabilirlik"] = "Tekrarlanabilirlik",
        ["debi_yuksek"] = "Yüksek debi",
        ["debi_dusuk"] = "Düşük debi",
        ["mmq"] = "Asgari ölçülen miktar",
        ["mesafe"] = "Mesafe",
        ["ucret"] = "Ücret",
    };

    /// <summary>
    /// BasvuruOnce binds exactly these four states to four placeholders, so changing the count
    /// means changing that query too.
    /// </summary>
    public static readonly string[] AcikBasvuru = { "hazirlaniyor", "basvuruldu", "randevu_verildi", "muayene_yapildi" };
    /// <summary>
    /// Index 0 is empty so a month number from 1 to 12 can index the array directly.
    /// </summary>
    public static readonly string[] Aylar = { "", "Oca", "Şub", "Mar", "Nis", "May", "Haz", "Tem", "Ağu", "Eyl", "Eki", "Kas", "Ara" };

    /// <summary>
    /// Customer types used as a Radar filter and as a Donusum breakdown key, where a missing type
    /// is counted as diger.
    /// </summary>
    public static readonly OrderedDictionary<string, string> MusteriTuru = new()
    {
        ["market"] = "Market",
        ["kasap_manav"] = "Kasap / manav",
        ["kuyumcu"] = "Kuyumcu",
        ["eczane"] = "Eczane",
        ["akaryakit"] = "Akaryakıt istasyonu",
        ["lpg"] = "LPG istasyonu",
        ["taksi"] = "Taksi sahibi / durak",
        ["sanayi"] = "Sanayi / fabrika",
        ["lojistik"] = "Lojistik / depo",
        ["kooperatif_hal"] = "Kooperatif / hal",
        ["kamu"] = "Kamu / belediye",
        ["diger"] = "Diğer",
    };

    /// <summary>
    /// Trims and passes through Tr.TrKucuk, so brands are compared without case or edge-space
    /// differences.
    /// </summary>
    internal static string Kucult(object? x) => Tr.TrKucuk(Cevir.Metin(x).Trim());

    /// <summary>
    /// Splits off trailing digits with a lazy prefix: "MH-0012" gives ("MH-", 12) and "12" gives
    /// ("", 12); text without trailing digits gives the whole text and null.
    /// </summary>
    internal static (string Onek, long? Sayi) NoAyir(string no)
    {
        var m = Regex.Match(no, @"^(.*?)(\d+)$");
        if (!m.Success) return (no, null);
        return (m.Groups[1].Value, Cevir.Tam(m.Groups[2].Value));
    }

    /// <summary>
    /// Zero ids and empty strings disable the optional filters; Bas applies only when Gecikmis is
    /// false, and Bit is always applied.
    /// </summary>
    public sealed class RadarSuzgeci
    {
        public bool Gecikmis { get; set; }
        public long AletTuru { get; set; }
        public long Musteri { get; set; }
        public string Bas { get; set; } = string.Empty;
        public string Bit { get; set; } = string.Empty;
        public string MusteriTuru { get; set; } = string.Empty;
        public string Ilce { get; set; } = string.Empty;
    }

    /// <summary>
    /// One customer's row in Radar: its instruments in due-date order and the sum of their expected
    /// revenue.
    /// </summary>
    public sealed class RadarGrubu
    {
        public RadarGrubu(Kayit musteri) => Musteri = musteri;
        public List<Kayit> Aletler { get; } = new();
        public Kayit Musteri { get; }
        public decimal Ciro { get; set; }
    }

    /// <summary>
    /// Per-key totals in Donusum; Kayip counts instruments that are at risk or serviced elsewhere.
    /// </summary>
    public sealed class Kirilim
    {
        public int Gelen { get; set; }
        public int Uygun { get; set; }
        public int Kayip { get; set; }
        public decimal KayipCiro { get; set; }
    }

    /// <summary>
    /// Vade is the due date Donusum used for the window, which may be the previous due date rather
    /// than the current one.
    /// </summary>
    public sealed record RiskliAlet(Kayit Alet, string Vade, decimal Ciro);

    /// <summary>
    /// Aggregate counts from Donusum, with breakdowns by district and customer type and the list of
    /// at-risk instruments.
    /// </summary>
    public sealed class DonusumSonucu
    {
        public int Gelen { get; set; }
        public int Hatirlatilan { get; set; }
        public int Teklif { get; set; }
        public int Servis { get; set; }
        public int Uygun { get; set; }
        public int BaskaServis { get; set; }
        public decimal KayipCiro { get; set; }
        public OrderedDictionary<string, Kirilim> Ilce { get; } = new();
        public OrderedDictionary<string, Kirilim> MusteriTuru { get; } = new();
        public List<RiskliAlet> Risk { get; } = new();
    }

    /// <summary>
    /// Adet and Ciro are accumulated by VadeSeridi after creation; label and range are fixed by
    /// their init-only setters.
    /// </summary>
    public sealed class SeritKutusu
    {
        public int Adet { get; set; }
        public decimal Ciro { get; set; }
        public bool Gecmis { get; init; }
        public string Etiket { get; init; } = string.Empty;
        public string Bas { get; init; } = string.Empty;
        public string Bit { get; init; } = string.Empty;
    }
}
