/*
 * Ties one SQLite database to a sector's schema, behaviour hooks and login session. Building an
 * instance creates any missing tables and columns. Listele, Where and Sirala turn a Kosul and an
 * order string into parameterized SQL and let only known columns through. Kaydet and Sil each run
 * inside one Db.Islem savepoint: hooks, type checks, numbering, line sync, totals and the audit
 * row all succeed together or are undone together. The rest covers display text, settings stored
 * in the `ayar` table, and user creation.
 */
using System.Collections;

namespace CY.Veri;

/// <summary>Çalışan uygulama: veritabanı, şema, sektör davranışları, oturum ve kayıt işlemleri.</summary>
public sealed class Uygulama : IDisposable
{
    /// <summary>
    /// Columns that Kur adds to every table; Kolon accepts them in conditions and ordering even
    /// though no schema field declares them.
    /// </summary>
    private static readonly string[] CerceveKolonlari = ["id", "olusturma", "guncelleme"];

    /// <summary>
    /// Db is opened first and TablolariKur runs last, because table creation needs both Db and
    /// Sema; every construction brings the file's tables up to the current schema.
    /// </summary>
    public Uygulama(string dbYolu, Sema sema, Davranis davranis)
    {
        Db = new Db(dbYolu);
        Sema = sema;
        Davranis = davranis;
        Kimlik = new Kimlik(this);
        TablolariKur();
    }

    /// <summary>Opens the program's database: the sector's schema and behaviours on the SQLite file.</summary>
    public static Uygulama Ac(Sektor sektor, string dbYolu)
    {
        // The sector registers its hooks into a fresh Davranis before the schema is read from the
        // sektor.json embedded in the sector's own assembly.
        var d = new Davranis();
        sektor.Davranislar(d);
        return new Uygulama(dbYolu, Sema.Yukle(sektor.GetType().Assembly), d);
    }

    public Db Db { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    public Kimlik Kimlik { get; }

    /// <summary>Notices for the shell: (tur, mesaj) with tur basari, hata, uyari or bilgi.</summary>
    public event Action<string, string>? Bildirim;

    public void Dispose() => Db.Dispose();

    /// <summary>
    /// An unknown table throws a Hata, which can be shown to the user; GorunumAdi calls Sema.Varlik
    /// directly so that it returns "" instead.
    /// </summary>
    public Varlik Varlik(string tablo) => Sema.Varlik(tablo) ?? throw new Hata("Bilinmeyen tablo: " + tablo);

    // ── Okuma ───────────────────────────────────────────────────────

    public Kayit? Bul(string tablo, long id) =>
        Db.Satir("SELECT * FROM " + Db.Ad(Varlik(tablo).Ad) + " WHERE `id` = ?", id);

    /// <summary>
    /// Conditions and ordering both pass through Kolon, so only framework columns and stored schema
    /// fields reach the SQL; with no order given the rows come back by id ascending.
    /// </summary>
    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sirala = null, int? limit = null, int ofset = 0)
    {
        var v = Varlik(tablo);
        var p = new List<object?>();
        var sql = "SELECT * FROM " + Db.Ad(v.Ad) + Where(v, kosul, p) + " ORDER BY " + Sirala(v, sirala ?? "id ASC");
        // SQLite needs a LIMIT before OFFSET, so an offset without a limit sends LIMIT -1, which
        // SQLite reads as no upper bound; e.g. ofset 20 alone gives LIMIT -1 OFFSET 20.
        if (limit is not null || ofset > 0)
        {
            sql += " LIMIT ? OFFSET ?";
            p.Add(limit ?? -1);
            p.Add(ofset);
        }
        return Db.Satirlar(sql, [.. p]);
    }

    /// <summary>The lines of a header record, in entry order; empty for a table without lines.</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        var k = Varlik(tablo).Kalem;
        return k is null ? [] : Db.Satirlar("SELECT * FROM " + Db.Ad(k.Tablo) + " WHERE " + Db.Ad(k.Baglanti) + " = ? ORDER BY `id`", id);
    }

    /// <summary>A copy of the record with the table's virtual fields (d.Sanal) computed.</summary>
    public Kayit SanalDoldur(string tablo, Kayit kayit)
    {
        // Every hook receives the record as passed in, not the copy, so a virtual field cannot
        // read another virtual field computed earlier in the loop.
        var sonuc = kayit.Kopya();
        foreach (var (t, alan, hesap) in Davranis.SanalAlanlar)
            if (t == tablo) sonuc[alan] = hesap(kayit, this);
        return sonuc;
    }

    /// <summary>The WHERE clause of a Kosul, with its values added to p.</summary>
    public string Where(Varlik v, Kosul? kosul, List<object?> p)
    {
        // With no condition the clause is empty and every row is selected.
        if (kosul is null || kosul.Count == 0) return "";
        var parcalar = new List<string>();
        foreach (var (anahtar, ham) in kosul)
        {
            // The key splits at its first space: "tutar >=" gives column tutar and operator ">=",
            // while a bare "tutar" means "=".
            var bol = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var kolon = Kolon(v, bol[0]);
            var op = bol.Length > 1 ? bol[1].Trim() : "=";
            // ":kullanici" becomes the logged-in user's id, or 0 with nobody logged in. A null
            // value gives IS NOT NULL for "<>" and IS NULL for every other operator.
            var deger = ham is ":kullanici" ? Kimlik.Kullanici?.Id ?? 0L : ham;
            if (op == "ara")
            {
                parcalar.Add(kolon + " LIKE ?");
                p.Add("%" + Cevir.Metin(deger) + "%");
            }
            else if (deger is null)
                parcalar.Add(kolon + (op == "<>" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable liste and not string)
            {
                // A list becomes IN, or NOT IN for "<>"; e.g. ["durum"] = new[] { "a", "b" } gives
                // `durum` IN (?, ?). An empty list gives "0 = 1" (no row matches), or "1 = 1" for
                // "<>".
                var ogeler = liste.Cast<object?>().ToList();
                parcalar.Add(ogeler.Count == 0 ? (op == "<>" ? "1 = 1" : "0 = 1")
                    : kolon + (op == "<>" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else if (op is "=" or "<>" or "<" or ">" or "<=" or ">=")
            {
                // Only these six comparison operators reach the SQL; any other text after the
                // column throws a Hata naming the key.
                parcalar.Add(kolon + " " + op + " ?");
                p.Add(deger);
            }
            else throw new Hata("Bilinmeyen koşul işleci: " + anahtar);
        }
        return " WHERE " + string.Join(" AND ", parcalar);
    }

    /// <summary>
    /// Reads comma-separated "column direction" parts; anything but DESC, in any case, sorts
    /// ascending, so "tarih desc, id" gives `tarih` DESC, `id` ASC.
    /// </summary>
    private string Sirala(Varlik v, string sirala) => string.Join(", ", sirala.Split(',').Select(parca =>
    {
        var bol = parca.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var yon = bol.Length > 1 && bol[1].Equals("DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC";
        return Kolon(v, bol[0]) + yon;
    }));

    /// <summary>
    /// Virtual fields are rejected because they have no column; the name is quoted only after it
    /// has been checked.
    /// </summary>
    private static string Kolon(Varlik v, string ad) =>
        CerceveKolonlari.Contains(ad) || v.Alan(ad) is { Sanal: false } ? Db.Ad(ad) : throw new Hata(v.Ad + " tablosunda " + ad + " alanı yok.");

    // ── Kaydetme ────────────────────────────────────────────────────

    /// <summary>
    /// Saves a record and returns its id. With an id the stored record is read and veri is laid over it,
    /// so hooks see the whole record; then defaults (insert), KaydetOnce, numbering (insert), totals, the
    /// row, the lines (replaced when kalemler is given), KaydetSonra, audit and notice — in one transaction.
    /// </summary>
    public long Kaydet(string tablo, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var v = Varlik(tablo);
        secenek ??= new KaydetSecenek();
        // Everything below runs in one savepoint, so a Hata from a hook, a validation or a write
        // undoes the whole save; a Kaydet called from a hook joins this savepoint.
        return Db.Islem(() =>
        {
            Kayit? eski = null;
            Kayit kayit;
            // A null, zero or negative id means insert.
            if (id is > 0)
            {
                eski = Bul(tablo, id.Value) ?? throw new Hata(v.Tekil + " bulunamadı.");
                kayit = eski.Kopya();
                // veri is laid over the stored row; keys that are not schema columns stay here but
                // are dropped later by Duzenle.
                foreach (var (alan, deger) in veri) kayit[alan] = deger;
            }
            else
            {
                kayit = veri.Kopya();
                // Defaults apply only on insert and only where the value is null, which includes
                // keys veri does not have, since Kayit reads them as null.
                foreach (var alan in v.Kolonlar)
                    if (kayit[alan.Ad] is null && alan.VarsayilanDeger() is { } varsayilan) kayit[alan.Ad] = varsayilan;
            }
            // Lines are copied so hooks can change them without touching the caller's objects;
            // null kalemler leaves the stored lines as they are.
            var satirlar = kalemler?.Select(k => k.Kopya()).ToList();
            // KaydetOnce hooks are chained: each one returns the record the next one receives.
            if (Davranis.KaydetOnceler.TryGetValue(tablo, out var onceler))
                foreach (var kanca in onceler) kayit = kanca(kayit, eski, this, satirlar);

            var hatalar = new Dictionary<string, string>();
            // Only stored schema columns that are present in kayit are kept, converted to their
            // storage types.
            var yazilacak = Duzenle(v, kayit, hatalar);
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
            // Numbering applies only on insert and only when the field is empty, so a number the
            // user typed is kept.
            if (eski is null && v.Numara is { } numara && Cevir.Bos(yazilacak[numara.Alan]))
                yazilacak[numara.Alan] = SiradakiNumara(v, numara);

            var kalemTanimi = v.Kalem;
            var kalemVarlik = kalemTanimi is null ? null : Varlik(kalemTanimi.Tablo);
            List<Kayit>? kalemYazilacak = null;
            // Lines are checked against the line table's schema. Line errors are keyed by field
            // name only, so when two lines fail on the same field only the last message remains.
            if (satirlar is not null && kalemVarlik is not null)
            {
                kalemYazilacak = [];
                foreach (var s in satirlar)
                {
                    var yaz = Duzenle(kalemVarlik, s, hatalar);
                    // Each line keeps its id (0 when it has none) so the write step can choose
                    // between update and insert.
                    yaz["id"] = s.Tam("id");
                    kalemYazilacak.Add(yaz);
                }
                if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
            }
            if (v.Toplam is not null)
                Toplamlar(v, yazilacak, kalemYazilacak ?? (eski is null ? [] : Kalemler(tablo, eski.Id)));

            // The header and all of its lines share one timestamp.
            var simdi = Tr.Simdi();
            yazilacak["guncelleme"] = simdi;
            long kayitId;
            if (eski is null)
            {
                yazilacak["olusturma"] = simdi;
                kayitId = Db.Ekle(v.Ad, yazilacak);
            }
            else
            {
                kayitId = eski.Id;
                Db.Guncelle(v.Ad, yazilacak, kayitId);
            }

            if (kalemYazilacak is not null && kalemTanimi is not null)
            {
                // Ids of the lines stored under this header. A line id outside this set, such as 0
                // or another header's line, is inserted as a new row.
                var mevcut = Db.KolonTam("SELECT `id` FROM " + Db.Ad(kalemTanimi.Tablo) + " WHERE " + Db.Ad(kalemTanimi.Baglanti) + " = ?", kayitId).ToHashSet();
                var kalan = new HashSet<long>();
                foreach (var s in kalemYazilacak)
                {
                    long satirId = s.Tam("id");
                    // The id is removed so that it is never written as a column, and the link
                    // column is forced to this header.
                    s.Remove("id");
                    s[kalemTanimi.Baglanti] = kayitId;
                    s["guncelleme"] = simdi;
                    if (mevcut.Contains(satirId))
                    {
                        Db.Guncelle(kalemTanimi.Tablo, s, satirId);
                        kalan.Add(satirId);
                    }
                    else
                    {
                        s["olusturma"] = simdi;
                        Db.Ekle(kalemTanimi.Tablo, s);
                    }
                }
                // Stored lines missing from the new list are deleted; e.g. stored ids {1,2,3} and
                // new lines with ids 1 and 0 update 1, insert a row, and delete 2 and 3.
                foreach (var silinecek in mevcut.Except(kalan)) Db.SilId(kalemTanimi.Tablo, silinecek);
            }

            // Read back so the KaydetSonra hooks see the stored values, including the id,
            // timestamps and totals.
            var kaydedilen = Bul(tablo, kayitId)!;
            if (Davranis.KaydetSonralar.TryGetValue(tablo, out var sonralar))
                foreach (var kanca in sonralar) kanca(kaydedilen, eski, this, satirlar);
            if (secenek.Denetim)
                KayitEkle(eski is null ? "ekle" : "guncelle", tablo, kayitId, GorunumAdi(tablo, kayitId));
            // The notice is raised inside the savepoint, before it is released.
            if (!secenek.Sessiz) Bildir("basari", v.Tekil + " kaydedildi.");
            return kayitId;
        });
    }

    /// <summary>Deletes a record after its SilOnce hooks (a Hata stops it), with its lines.</summary>
    public void Sil(string tablo, long id)
    {
        var v = Varlik(tablo);
        Db.Islem(() =>
        {
            var eski = Bul(tablo, id) ?? throw new Hata(v.Tekil + " bulunamadı.");
            // A SilOnce hook stops the delete by throwing; because this runs inside the savepoint,
            // nothing has been removed yet.
            if (Davranis.SilOnceler.TryGetValue(tablo, out var kancalar))
                foreach (var kanca in kancalar) kanca(eski, this);
            // Lines go first, then the header.
            if (v.Kalem is { } k) Db.Sorgu("DELETE FROM " + Db.Ad(k.Tablo) + " WHERE " + Db.Ad(k.Baglanti) + " = ?", id);
            // The display name is read before the row is deleted, because GorunumAdi looks the row
            // up.
            var ad = GorunumAdi(tablo, id);
            Db.SilId(v.Ad, id);
            KayitEkle("sil", tablo, id, ad);
        });
    }

    /// <summary>The schema columns of a record, typed for storage; type errors go into hatalar.</summary>
    private static Kayit Duzenle(Varlik v, Kayit kayit, Dictionary<string, string> hatalar)
    {
        // A column that kayit has no key for is left out, so an update does not touch it.
        var sonuc = new Kayit();
        foreach (var alan in v.Kolonlar)
        {
            if (!kayit.ContainsKey(alan.Ad)) continue;
            // Blank strings become null for every type except metin and uzun_metin, which keep
            // them as typed.
            var deger = kayit[alan.Ad] is string s && alan.Tur != "metin" && alan.Tur != "uzun_metin" && string.IsNullOrWhiteSpace(s) ? null : kayit[alan.Ad];
            if (deger is not null && alan.SayiMi)
            {
                // ondalik and para become decimal; tam, bayrak and referans become long; e.g. "12"
                // for a tam field gives 12L.
                if (!Cevir.SayisalMi(deger)) hatalar[alan.Ad] = alan.Etiket + ": sayı girilmelidir.";
                else deger = alan.Tur is "ondalik" or "para" ? Cevir.Ondalik(deger) : Cevir.Tam(deger);
            }
            else if (deger is not null && alan.Tur == "tarih")
            {
                // A date is stored as yyyy-MM-dd, so "05.03.2025" gives "2025-03-05"; an
                // unreadable date is stored as null and adds an error.
                var t = Alan.TarihCoz(Cevir.Metin(deger));
                if (t is null) hatalar[alan.Ad] = alan.Etiket + ": geçerli bir tarih girilmelidir.";
                deger = t;
            }
            else if (deger is not null && alan.Tur == "tarih_saat" && Cevir.Tarih(deger) is null)
                hatalar[alan.Ad] = alan.Etiket + ": geçerli bir tarih ve saat girilmelidir.";
            else if (deger is not null) deger = Cevir.Metin(deger);
            sonuc[alan.Ad] = deger;
        }
        // The required check runs after conversion, over every stored column: on insert a missing
        // key reads as null and fails, while an update already holds the whole stored row.
        foreach (var alan in v.Kolonlar)
            if (alan.Zorunlu && Cevir.NullVeyaBos(sonuc[alan.Ad]))
                hatalar[alan.Ad] = alan.Etiket + " girilmelidir.";
        return sonuc;
    }

    /// <summary>
    /// Example: bicim "S-{n}", hane 4, stored "S-0007" and "S-12" gives "S-0013". Without {n} the
    /// whole format is the prefix and the number is appended to it; PadLeft never cuts, so numbers
    /// longer than hane grow.
    /// </summary>
    private string SiradakiNumara(Varlik v, NumaraTanimi numara)
    {
        var bicim = numara.Bicim.Replace("{yil}", Saat.Bugun.Year.ToString("0000"));
        int konum = bicim.IndexOf("{n}", StringComparison.Ordinal);
        string onek = konum < 0 ? bicim : bicim[..konum], sonek = konum < 0 ? "" : bicim[(konum + 3)..];
        long enBuyuk = 0;
        foreach (var mevcut in Db.Kolon("SELECT " + Db.Ad(numara.Alan) + " FROM " + Db.Ad(v.Ad) + " WHERE " + Db.Ad(numara.Alan) + " LIKE ?", onek + "%"))
        {
            var metin = Cevir.Metin(mevcut);
            // LIKE matches ASCII case-insensitively and treats % and _ in the prefix as wildcards,
            // so each value is checked again with exact ordinal prefix and suffix tests.
            if (!metin.StartsWith(onek, StringComparison.Ordinal) || !metin.EndsWith(sonek, StringComparison.Ordinal)) continue;
            var orta = metin[onek.Length..(metin.Length - sonek.Length)];
            if (orta.Length > 0 && orta.All(char.IsAsciiDigit)) enBuyuk = Math.Max(enBuyuk, Cevir.Tam(orta));
        }
        return onek + (enBuyuk + 1).ToString().PadLeft(numara.Hane, '0') + sonek;
    }

    /// <summary>
    /// Header totals. "kdv": per line net = quantity × price less discount and VAT = net × rate, each
    /// rounded to 2 places; net_toplam and genel_toplam where the table has them. "harc": harc_toplam = Σ harc.
    /// </summary>
    private static void Toplamlar(Varlik v, Kayit kayit, List<Kayit> satirlar)
    {
        // Example line: miktar 3, birim_fiyat 10.005, iskonto_yuzde 10 gives net 27.0135 → 27.01;
        // kdv_orani 20 gives 5.402 → 5.40; genel_toplam 32.41.
        static decimal Yuvarla(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);
        if (v.Toplam == "harc")
        {
            // harc values are summed first and then rounded once.
            kayit["harc_toplam"] = Yuvarla(satirlar.Sum(s => s.Ondalik("harc")));
            return;
        }
        decimal net = 0m, kdv = 0m;
        foreach (var s in satirlar)
        {
            var satirNet = Yuvarla(s.Ondalik("miktar") * s.Ondalik("birim_fiyat") * (1m - s.Ondalik("iskonto_yuzde") / 100m));
            net += satirNet;
            kdv += Yuvarla(satirNet * s.Ondalik("kdv_orani") / 100m);
        }
        // net_toplam and kdv_toplam are set only when the schema has those fields. These values
        // are added after Duzenle, so no type check runs on them.
        if (v.Alan("net_toplam") is not null) kayit["net_toplam"] = net;
        if (v.Alan("kdv_toplam") is not null) kayit["kdv_toplam"] = kdv;
        kayit["genel_toplam"] = net + kdv;
    }

    // ── Gösterim ────────────────────────────────────────────────────

    /// <summary>A field value as shown: option label(s), referenced record's name, Evet/Hayır, dd.MM.yyyy.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var a = Varlik(tablo).Alan(alan);
        // An empty value, or a field the schema does not know, is shown as plain text.
        if (Cevir.NullVeyaBos(deger) || a is null) return Cevir.Metin(deger);
        switch (a.Tur)
        {
            case "secim":
                // An option key with no label is shown as the key itself.
                return a.Secenekler?.GetValueOrDefault(Cevir.Metin(deger)) ?? Cevir.Metin(deger);
            case "coklu_secim":
                // A comma list of keys, e.g. "a,b", shows as the labels joined by ", ".
                return string.Join(", ", Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(k => a.Secenekler?.GetValueOrDefault(k) ?? k));
            case "referans":
                return Cevir.Bos(deger) ? "" : GorunumAdi(a.Referans ?? "", Cevir.Tam(deger));
            case "bayrak":
                return Cevir.Bos(deger) ? "Hayır" : "Evet";
            case "tarih":
                return Tr.TarihBicim(deger);
            case "tarih_saat":
                return Tr.TarihSaatBicim(deger);
            case "ondalik":
                return Tr.SayiKisa(deger, 6);
            case "para":
                return Tr.ParaBicim(deger);
            default:
                return Cevir.Metin(deger);
        }
    }

    /// <summary>The record's display name (its display field); "" when it does not exist.</summary>
    public string GorunumAdi(string tablo, long id)
    {
        // Order of fallbacks: id 0 and an unknown table or row give ""; users show their ad; an
        // empty display field gives Tekil + " #" + id, e.g. "Fatura #5".
        if (id == 0) return "";
        if (tablo == "sistem_kullanici") return KullaniciAdi(id);
        var v = Sema.Varlik(tablo);
        if (v is null) return "";
        var k = Bul(tablo, id);
        if (k is null) return "";
        var ad = v.Gorunum is null ? "" : k.Metin(v.Gorunum);
        return ad.Length > 0 ? ad : v.Tekil + " #" + id;
    }

    public string KullaniciAdi(long? id) =>
        id is null or 0 ? "" : Db.DegerMetin("SELECT `ad` FROM `sistem_kullanici` WHERE `id` = ?", id.Value) ?? "";

    // ── Ayarlar, kullanıcılar, denetim ─────────────────────────────

    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    /// <summary>
    /// Upsert on the key; a null value is stored as NULL, so Ayar then returns the caller's
    /// default.
    /// </summary>
    public void AyarYaz(string anahtar, object? deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`",
            anahtar, deger is null ? null : Cevir.Metin(deger));

    /// <summary>A sector setting, stored under "sektor_" + name; the caller's default when unset.</summary>
    public string SektorAyarMetin(string ad, string varsayilan) => Ayar("sektor_" + ad) is { Length: > 0 } d ? d : varsayilan;

    /// <summary>
    /// A stored value that is not numeric falls back to the default, just as a missing one does.
    /// </summary>
    public long SektorAyarTam(string ad, long varsayilan) => Ayar("sektor_" + ad) is { } d && Cevir.SayisalMi(d) ? Cevir.Tam(d) : varsayilan;

    public decimal SektorAyarOndalik(string ad, decimal varsayilan) => Ayar("sektor_" + ad) is { } d && Cevir.SayisalMi(d) ? Cevir.Ondalik(d) : varsayilan;

    /// <summary>Creates an active user; the user name is the e-mail before '@'. Returns the id.</summary>
    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol, string? telefon = null)
    {
        eposta = eposta.Trim();
        if (ad.Trim().Length == 0 || eposta.Length == 0 || sifre.Length == 0) throw new Hata("Ad, e-posta ve şifre girilmelidir.");
        if (Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici` WHERE `eposta` = ?", eposta) > 0)
            throw new Hata(eposta + " adresiyle kayıtlı bir kullanıcı var.");
        var simdi = Tr.Simdi();
        return Db.Ekle("sistem_kullanici", new Kayit
        {
            ["ad"] = ad.Trim(), ["eposta"] = eposta, ["kullanici_adi"] = eposta.Split('@')[0], ["sifre"] = Kimlik.SifreOzeti(sifre),
            ["rol"] = rol, ["telefon"] = telefon, ["aktif"] = 1, ["olusturma"] = simdi, ["guncelleme"] = simdi,
        });
    }

    /// <summary>Writes an audit row with the logged-in user.</summary>
    public void KayitEkle(string islem, string tablo, long? kayitId, string aciklama) =>
        Db.Ekle("islem_kaydi", new Kayit
        {
            ["zaman"] = Tr.Simdi(), ["kullanici_id"] = Kimlik.Kullanici?.Id, ["islem"] = islem, ["tablo"] = tablo,
            ["kayit_id"] = kayitId, ["aciklama"] = aciklama,
        });

    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    /// <summary>A check of a built-in test: a failure throws a TestHatasi (not a Hata).</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        // A TestHatasi is not a Hata, so a failed check is not handled as a business-rule message.
        if (!kosul) throw new TestHatasi(mesaj);
    }

    // ── Kurulum ─────────────────────────────────────────────────────

    /// <summary>Creates the framework tables and each schema table, adding columns that are missing.</summary>
    private void TablolariKur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `islem_kaydi` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `zaman` TEXT, `kullanici_id` INTEGER, `islem` TEXT, `tablo` TEXT, `kayit_id` INTEGER, `aciklama` TEXT)");
        // The user table goes through Kur, so it also gets the id and timestamp columns.
        Kur("sistem_kullanici", [("ad", "TEXT"), ("eposta", "TEXT"), ("kullanici_adi", "TEXT"), ("sifre", "TEXT"), ("rol", "TEXT"), ("telefon", "TEXT"), ("aktif", "INTEGER")]);
        // Storage types: ondalik and para are REAL, the other numeric types INTEGER, and
        // everything else TEXT.
        foreach (var v in Sema.Tablolar)
            Kur(v.Ad, v.Kolonlar.Select(a => (a.Ad, a.SayiMi ? (a.Tur is "ondalik" or "para" ? "REAL" : "INTEGER") : "TEXT")).ToList());
    }

    private void Kur(string tablo, List<(string Ad, string Tip)> kolonlar)
    {
        // The timestamp columns are appended to the list passed in, so the ALTER loop below also
        // checks them.
        kolonlar.AddRange([("olusturma", "TEXT"), ("guncelleme", "TEXT")]);
        Db.Sorgu("CREATE TABLE IF NOT EXISTS " + Db.Ad(tablo) + " (`id` INTEGER PRIMARY KEY AUTOINCREMENT, "
                 + string.Join(", ", kolonlar.Select(k => Db.Ad(k.Ad) + " " + k.Tip)) + ")");
        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so missing columns are
        // added one by one; columns are never removed or retyped.
        var mevcut = Db.Satirlar("PRAGMA table_info(" + Db.Ad(tablo) + ")").Select(k => k.Metin("name")).ToHashSet();
        foreach (var (ad, tip) in kolonlar)
            if (!mevcut.Contains(ad)) Db.Sorgu("ALTER TABLE " + Db.Ad(tablo) + " ADD COLUMN " + Db.Ad(ad) + " " + tip);
    }
}
