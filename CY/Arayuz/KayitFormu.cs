using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public static partial class KayitEkranlari
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One field's editor: its element, its value (a Hata for unusable input) and its error line.</summary>
    private sealed class Duzenleyici(Alan alan, FrameworkElement oge, Func<object?> oku)
    {
        public Alan Alan { get; } = alan;
        public FrameworkElement Oge { get; } = oge;
        public Func<object?> Oku { get; } = oku;
        public TextBlock HataYazisi { get; } = HataSatiri();
        /// <summary>The value the editor showed when it was built, as text (null when it could not be read then).</summary>
        public string? Ilk { get; } = IlkDeger(oku);
        public bool Degisti(object? deger) => Cevir.Metin(deger) != Ilk;
        private static string? IlkDeger(Func<object?> oku)
        {
            try { return Cevir.Metin(oku()); }
            catch (Hata) { return null; }
        }
    }

    /// <summary>A line of the line grid: its stored id (0 for a new line), its cells and editors.</summary>
    private sealed record KalemSatiri(long Id, List<FrameworkElement> Hucreler, List<Duzenleyici> Duzenleyiciler);

    /// <summary>The same form's content without a window (used by the modal and by the screen test that renders it to PNG).</summary>
    public static UIElement FormIcerigi(Uygulama app, string tablo, long? id, IReadOnlyDictionary<string, string>? onDegerler, Action<long>? kaydedildi, Action? vazgecildi)
    {
        if (app.Sema.Varlik(tablo) is not { } v) return Ui.Uyari("Bilinmeyen tablo: " + tablo, "hata");
        bool yeni = id is not > 0;
        var eski = yeni ? null : app.Bul(tablo, id!.Value);
        if (!yeni && eski is null) return Ui.Uyari(v.Tekil + " bulunamadı.", "hata");
        var onDeger = onDegerler ?? new Dictionary<string, string>();

        // Read-only fields are shown on edit and left out on new; virtual fields are not in the form.
        var duzenleyiciler = new List<Duzenleyici>();
        var alanlar = new List<(UIElement, AlanGenisligi)>();
        foreach (var a in v.Kolonlar)
        {
            if (a.SaltOkunur)
            {
                if (eski is not null) alanlar.Add((SaltOkunur(a.Etiket, app.Goster(tablo, a.Ad, eski[a.Ad])), AlanGenisligi.Yarim));
                continue;
            }
            // A prefilled "<name>_q" starts the picker of field "<name>_id" (or "<name>") with that search.
            string? arama = a.Tur == "referans" && !onDeger.ContainsKey(a.Ad)
                && (onDeger.TryGetValue((a.Ad.EndsWith("_id", StringComparison.Ordinal) ? a.Ad[..^3] : a.Ad) + "_q", out var q)) ? q : null;
            object? deger = onDeger.TryGetValue(a.Ad, out var o) ? o : eski is not null ? eski[a.Ad] : a.VarsayilanDeger();
            var d = DuzenleyiciKur(app, a, deger, arama, a.Etiket + (a.Zorunlu ? " *" : ""));
            duzenleyiciler.Add(d);
            alanlar.Add((Ui.Dikey(4, d.Oge, d.HataYazisi), a.Tur is "uzun_metin" or "coklu_secim" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
        }
        var govde = Ui.Dikey(16, Ui.Form(alanlar));

        Func<List<Kayit>?>? kalemOku = null;
        if (v.Kalem is { } kt && app.Sema.Varlik(kt.Tablo) is { } kv)
        {
            var (izgara, oku) = KalemIzgarasi(app, kv, kt.Baglanti, eski is null ? [] : app.Kalemler(tablo, eski.Id), yeni);
            kalemOku = oku;
            govde.Children.Add(Ui.Bolum(kv.Baslik, izgara));
        }

        var genelHata = new Border();
        void HatalariGoster(IReadOnlyDictionary<string, string> hatalar, string? genel)
        {
            var kalan = genel is null ? new List<string>() : [genel];
            foreach (var d in duzenleyiciler)
            {
                d.HataYazisi.Text = hatalar.GetValueOrDefault(d.Alan.Ad) ?? "";
                d.HataYazisi.Visibility = d.HataYazisi.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            kalan.AddRange(hatalar.Where(h => duzenleyiciler.All(d => d.Alan.Ad != h.Key)).Select(h => h.Value));
            genelHata.Child = kalan.Count == 0 ? null : Ui.Uyari(string.Join("\n", kalan), "hata");
        }

        void Kaydet()
        {
            // Only the fields the user could edit are sent; on an edit, only those changed since the form opened.
            var veri = new Kayit();
            var hatalar = new Dictionary<string, string>();
            foreach (var d in duzenleyiciler)
                try { var deger = d.Oku(); if (yeni || d.Degisti(deger)) veri[d.Alan.Ad] = deger; }
                catch (Hata e) { hatalar[d.Alan.Ad] = e.Message; }
            List<Kayit>? kalemler = null;
            try
            {
                kalemler = kalemOku?.Invoke();
                if (hatalar.Count > 0)
                {
                    HatalariGoster(hatalar, null);
                    return;
                }
                long kayitId = app.Kaydet(tablo, veri, id, kalemler);
                HatalariGoster(hatalar, null);
                KayitIslemleri.Duyur(tablo, kayitId);
                kaydedildi?.Invoke(kayitId);
            }
            catch (DogrulamaHatasi e)
            {
                HatalariGoster(e.Hatalar, null);
            }
            catch (Hata e)
            {
                HatalariGoster(hatalar, e.Message);
            }
        }

        var vazgec = Ui.Buton("Vazgeç", "ikincil", null, () => vazgecildi?.Invoke());
        var dugmeler = Ui.Yatay(8, Ui.Buton("Kaydet", "ana", "onay", Kaydet), vazgec);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        var alt = Ui.Dikey(8, genelHata, dugmeler);
        alt.Margin = new Thickness(20, 8, 20, 16);
        DockPanel.SetDock(alt, Dock.Bottom);
        var kaydirma = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Child = govde, Padding = new Thickness(20, 20, 20, 8) },
        };
        var kok = new DockPanel { Children = { alt, kaydirma } };
        kok.SetResourceReference(Panel.BackgroundProperty, "CardBrush");
        return kok;
    }

    /// <summary>
    /// The line grid: one editor per line field (back-pointer hidden; read-only fields as text on edit, left out on new),
    /// add / remove row buttons; stored lines keep their id so Kaydet updates them. A blank new row is not saved.
    /// On an edit, lines left unchanged read as null, so the stored lines stay.
    /// </summary>
    private static (UIElement Oge, Func<List<Kayit>?> Oku) KalemIzgarasi(Uygulama app, Varlik kv, string baglanti, List<Kayit> mevcut, bool yeni)
    {
        var alanlar = kv.Kolonlar.Where(a => a.Ad != baglanti && !(yeni && a.SaltOkunur)).ToList();
        var satirlar = new List<KalemSatiri>();
        var izgara = new Grid();
        bool silindi = false;

        void SatirEkle(Kayit? k)
        {
            var hucreler = new List<FrameworkElement>();
            var duzenleyiciler = new List<Duzenleyici>();
            foreach (var a in alanlar)
            {
                if (a.SaltOkunur)
                {
                    var t = Ui.Yazi(k is null ? "" : app.Goster(kv.Ad, a.Ad, k[a.Ad]));
                    t.VerticalAlignment = VerticalAlignment.Center;
                    hucreler.Add(t);
                    continue;
                }
                var d = DuzenleyiciKur(app, a, k is null ? a.VarsayilanDeger() : k[a.Ad], null, null);
                duzenleyiciler.Add(d);
                hucreler.Add(d.Oge);
            }
            foreach (var h in hucreler) h.Margin = new Thickness(3);
            satirlar.Add(new KalemSatiri(k?.Id ?? 0, hucreler, duzenleyiciler));
        }

        void Koy(UIElement oge, int satir, int sutun)
        {
            Grid.SetRow(oge, satir);
            Grid.SetColumn(oge, sutun);
            izgara.Children.Add(oge);
        }

        // Lays the rows out anew; editors keep their state as they are moved, not rebuilt.
        void Diz()
        {
            izgara.Children.Clear();
            izgara.RowDefinitions.Clear();
            for (int r = 0; r <= satirlar.Count; r++) izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < alanlar.Count; c++)
            {
                var baslik = Ui.Yazi(alanlar[c].Etiket + (alanlar[c].Zorunlu ? " *" : ""), muted: true, boyut: 12, kalin: true);
                baslik.Margin = new Thickness(3, 0, 3, 2);
                Koy(baslik, 0, c);
            }
            for (int r = 0; r < satirlar.Count; r++)
            {
                var satir = satirlar[r];
                for (int c = 0; c < satir.Hucreler.Count; c++) Koy(satir.Hucreler[c], r + 1, c);
                Koy(Ui.Buton("×", "hayalet", null, () => { satirlar.Remove(satir); silindi = true; Diz(); }, "Satırı sil"), r + 1, alanlar.Count);
            }
        }

        foreach (var a in alanlar)
            izgara.ColumnDefinitions.Add(a.Tur == "bayrak"
                ? new ColumnDefinition { Width = GridLength.Auto }
                : new ColumnDefinition { Width = new GridLength(a.Tur is "referans" or "metin" ? 2 : 1, GridUnitType.Star), MinWidth = 80 });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        foreach (var k in mevcut) SatirEkle(k);
        if (satirlar.Count == 0) SatirEkle(null);
        Diz();

        List<Kayit>? Oku()
        {
            var sonuc = new List<Kayit>();
            bool degisti = yeni || silindi;
            for (int i = 0; i < satirlar.Count; i++)
            {
                var s = satirlar[i];
                var k = new Kayit();
                foreach (var d in s.Duzenleyiciler)
                    try { k[d.Alan.Ad] = d.Oku(); degisti |= d.Degisti(k[d.Alan.Ad]); }
                    catch (Hata e) { throw new Hata("Kalem " + (i + 1) + ": " + e.Message); }
                bool bos = s.Duzenleyiciler.All(d => Cevir.Bos(k[d.Alan.Ad]) || Cevir.Metin(k[d.Alan.Ad]) == Cevir.Metin(d.Alan.VarsayilanDeger()));
                if (s.Id == 0 && bos) continue;
                if (s.Id > 0) k["id"] = s.Id;
                sonuc.Add(k);
            }
            return degisti ? sonuc : null;
        }

        var tablo = alanlar.Count > 6 ? (UIElement)Ui.GenisTablo(izgara, alanlar.Count * 120) : izgara;
        var ekle = Ui.Buton("Satır ekle", "ikincil", "ekle", () => { SatirEkle(null); Diz(); });
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        return (Ui.Dikey(8, tablo, ekle), Oku);
    }

    /// <summary>
    /// The editor of a field by kind; etiket null (line grid) leaves the label out. Values go out as Kaydet takes them:
    /// dates 'yyyy-MM-dd', date-times 'yyyy-MM-dd HH:mm:ss', times 'HH:mm', flags 1/0, multi-options "a,b", references the id.
    /// </summary>
    private static Duzenleyici DuzenleyiciKur(Uygulama app, Alan a, object? deger, string? arama, string? etiket)
    {
        switch (a.Tur)
        {
            case "bayrak":
            {
                var k = Ui.OnayKutusu(etiket ?? "", !Cevir.Bos(deger));
                // Aligned with the labelled boxes beside it in the form.
                k.Margin = new Thickness(0, etiket is null ? 0 : 22, 0, 0);
                return new(a, k, () => k.Deger ? 1L : 0L);
            }
            case "secim":
            {
                var s = Ui.Secim(etiket, Secenekler(a, [Cevir.Metin(deger)]).Select(x => new SecimOgesi(x.Kod, x.Etiket)), Cevir.Metin(deger), "—");
                return new(a, s, () => s.SeciliDeger);
            }
            case "coklu_secim":
            {
                var secili = Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                var kutular = Secenekler(a, secili).Select(x => (x.Kod, Kutu: Ui.OnayKutusu(x.Etiket, secili.Contains(x.Kod)))).ToList();
                var panel = new WrapPanel();
                foreach (var (_, kutu) in kutular)
                {
                    kutu.Margin = new Thickness(0, 0, 14, 4);
                    panel.Children.Add(kutu);
                }
                FrameworkElement oge = etiket is null ? panel : Ui.Dikey(4, Ui.Yazi(etiket, muted: true, boyut: 12), panel);
                return new(a, oge, () => kutular.Where(x => x.Kutu.Deger).Select(x => x.Kod).ToList() is { Count: > 0 } l ? string.Join(",", l) : null);
            }
            case "tarih":
            {
                var t = Ui.Tarih(etiket, Cevir.Tarih(deger));
                return new(a, t, () => t.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            case "tarih_saat":
            {
                var zaman = Cevir.Tarih(deger);
                var t = Ui.Tarih(etiket, zaman?.Date);
                var s = Ui.Metin(etiket is null ? null : "Saat", zaman?.ToString("HH:mm", Inv), "SS:dd");
                s.Width = 72;
                return new(a, Ui.Yatay(8, t, s), () => t.Deger is { } g ? g.ToString("yyyy-MM-dd ", Inv) + (SaatCoz(a, s.Deger) ?? "00:00") + ":00" : null);
            }
            case "saat":
            {
                var m = Ui.Metin(etiket, Cevir.Metin(deger), "SS:dd");
                return new(a, m, () => SaatCoz(a, m.Deger));
            }
            case "referans":
                return Secici(app, a, deger, arama, etiket);
            default:
            {
                // metin, uzun_metin, yil and numbers (shown with a decimal comma).
                var metin = Cevir.Metin(deger);
                var m = Ui.Metin(etiket, a.Tur is "ondalik" or "para" ? metin.Replace('.', ',') : metin);
                if (a.Tur == "uzun_metin")
                {
                    m.Kutu.AcceptsReturn = true;
                    m.Kutu.TextWrapping = TextWrapping.Wrap;
                    m.Kutu.MinHeight = 64;
                    m.Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                if (a.Tur is "tam" or "ondalik" or "para") m.Kutu.TextAlignment = TextAlignment.Right;
                return new(a, m, () =>
                {
                    var s = (m.Deger ?? "").Trim();
                    if (s.Length == 0) return null;
                    if (a.Tur == "yil") return s.Length == 4 && s.All(char.IsAsciiDigit) ? s : throw new Hata(a.Etiket + ": yıl dört haneli girilmelidir.");
                    // Turkish number input: with a comma, points are thousands separators.
                    if (a.Tur is "tam" or "ondalik" or "para") return s.Contains(',') ? s.Replace(".", "").Replace(',', '.') : s;
                    return m.Deger;
                });
            }
        }
    }

    /// <summary>A time as 'HH:mm'; null when blank; a Hata when it is not a time.</summary>
    private static string? SaatCoz(Alan a, string? metin)
    {
        var s = (metin ?? "").Trim();
        if (s.Length == 0) return null;
        return TimeSpan.TryParseExact(s, [@"h\:mm", @"hh\:mm", @"h\.mm", @"hh\.mm"], Inv, out var t) && t < TimeSpan.FromDays(1)
            ? t.ToString(@"hh\:mm", Inv) : throw new Hata(a.Etiket + ": saat SS:dd biçiminde girilmelidir.");
    }

    /// <summary>The field's options in schema order, plus stored codes the schema does not know (so they are kept).</summary>
    private static List<(string Kod, string Etiket)> Secenekler(Alan a, IEnumerable<string> mevcut)
    {
        var liste = (a.Secenekler ?? []).Select(s => (s.Key, s.Value)).ToList();
        foreach (var kod in mevcut)
            if (kod.Length > 0 && liste.All(s => s.Key != kod)) liste.Add((kod, kod));
        return liste;
    }

    /// <summary>
    /// Reference picker: a search box over a list of matching records of the referenced table, shown by GorunumAdi;
    /// typing clears the choice, a click on a record chooses it. A text left unchosen is an error; a blank box is null.
    /// </summary>
    private static Duzenleyici Secici(Uygulama app, Alan a, object? deger, string? arama, string? etiket)
    {
        var hedef = a.Referans ?? "";
        long? secili = arama is not null || Cevir.Bos(deger) ? null : Cevir.Tam(deger);
        var kutu = Ui.Metin(etiket, secili is { } s ? app.GorunumAdi(hedef, s) : arama, "Ara…");
        var liste = new ListBox { MaxHeight = 180, Visibility = Visibility.Collapsed };
        List<(long Id, string Anahtar)>? adaylar = null;
        bool yaziliyor = false;

        void Ara()
        {
            var q = Tr.TrKucuk((kutu.Deger ?? "").Trim());
            adaylar ??= Adaylar(app, hedef);
            liste.Items.Clear();
            foreach (var (aday, _) in adaylar.Where(x => x.Anahtar.Contains(q, StringComparison.Ordinal)).Take(30))
                liste.Items.Add(new ListBoxItem { Content = app.GorunumAdi(hedef, aday), Tag = aday });
            if (liste.Items.Count == 0) liste.Items.Add(new ListBoxItem { Content = "Eşleşen kayıt yok.", IsEnabled = false });
            liste.Visibility = Visibility.Visible;
        }

        kutu.Kutu.TextChanged += (_, _) =>
        {
            if (yaziliyor) return;
            secili = null;
            Ara();
        };
        liste.SelectionChanged += (_, _) =>
        {
            if (liste.SelectedItem is not ListBoxItem { Tag: long secilen } oge) return;
            secili = secilen;
            yaziliyor = true;
            kutu.Deger = Cevir.Metin(oge.Content);
            yaziliyor = false;
            liste.Visibility = Visibility.Collapsed;
        };
        if (arama is not null) Ara();
        return new(a, Ui.Dikey(2, kutu, liste), () =>
        {
            if (secili is { } id) return id;
            if (string.IsNullOrWhiteSpace(kutu.Deger)) return null;
            throw new Hata(a.Etiket + ": listeden bir kayıt seçin.");
        });
    }

    /// <summary>A picker's records as (id, Turkish-lower search text): the display field and text list fields; users: active ones by name.</summary>
    private static List<(long Id, string Anahtar)> Adaylar(Uygulama app, string hedef)
    {
        if (hedef == "sistem_kullanici")
            return app.Db.Satirlar("SELECT `id`, `ad` FROM `sistem_kullanici` WHERE `aktif` = ? ORDER BY `ad`", 1)
                .Select(k => (k.Id, Tr.TrKucuk(k.Metin("ad")))).ToList();
        if (app.Sema.Varlik(hedef) is not { } v) return [];
        var alanlar = v.Kolonlar.Where(x => x.Ad == v.Gorunum || x.Liste && x.Tur == "metin").Select(x => x.Ad).ToList();
        return app.Listele(hedef, null, v.Sira ?? "id DESC")
            .Select(k => (k.Id, Tr.TrKucuk(string.Join("\n", alanlar.Select(k.Metin))))).ToList();
    }

    private static MetinAlani SaltOkunur(string etiket, string metin)
    {
        var m = Ui.Metin(etiket, metin);
        m.Kutu.IsReadOnly = true;
        m.Kutu.SetResourceReference(Control.BackgroundProperty, "CardAltBrush");
        return m;
    }

    private static TextBlock HataSatiri()
    {
        var t = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        return t;
    }
}
