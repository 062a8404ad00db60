/*
 * Builds the record screens of a schema table: a searchable list, a record card with its action
 * buttons, fields and lines, the delete flow, and a modal host for the record form. Liste loads up
 * to SatirSiniri rows once per load, using the condition from ListeKosulu, and keeps them in a
 * local list; typing in the search box only re-filters that list. Kart rebuilds its content
 * through KartIcerigi. Both screens use Dinle to redraw on KayitIslemleri.Degisti while loaded,
 * and Sil and the form's save raise that same notice after changing data. Form wraps FormIcerigi
 * in a dialog window and returns the saved id.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>The record screens of every schema table: list, record card and form (KayitFormu.cs).</summary>
public static partial class KayitEkranlari
{
    /// <summary>Rows a list loads at most; the screen says so when there are more.</summary>
    public const int SatirSiniri = 500;

    /// <summary>List screen of a table: columns, search, filters, new-record button.</summary>
    public static UIElement Liste(Uygulama app, string tablo, IReadOnlyDictionary<string, string>? filtre)
    {
        // An unknown table gives an error notice element instead of throwing.
        if (app.Sema.Varlik(tablo) is not { } v) return Ui.Uyari("Bilinmeyen tablo: " + tablo, "hata");
        var kolonlar = v.Alanlar.Where(a => a.Liste).ToList();
        // When no field is marked for the list, the first six columns stand in.
        if (kolonlar.Count == 0) kolonlar = v.Kolonlar.Take(6).ToList();
        var sutunlar = kolonlar.Select(a => new TabloSutunu(a.Etiket, SagaYasliMi(a))).ToList();
        // Only non-empty filters on stored columns apply (and are shown).
        var filtreler = (filtre ?? new Dictionary<string, string>())
            .Where(f => f.Value.Length > 0 && (f.Key == "id" || v.Alan(f.Key) is { Sanal: false }))
            .ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
        // Each loaded row: its id, display cells, Turkish-lowercased search key and optional row
        // colour. Yukle refills this list and Ciz filters it.
        var satirlar = new List<(long Id, object?[] Hucreler, string Anahtar, string? Renk)>();
        bool sinirda = false;
        string? hata = null;

        var arama = Ui.Metin(null, null, "Ara…");
        arama.Width = 280;
        arama.HorizontalAlignment = HorizontalAlignment.Left;
        var filtreYeri = new Border();
        var tabloYeri = new Border();
        var not = Ui.Ipucu("");
        var ust = new DockPanel();
        // Line tables (no menu) get no new-record button: their lines are entered on the header's form.
        if (v.Menu is not null && app.Kimlik.Izin(tablo, "yaz"))
        {
            var yeni = Ui.Buton("Yeni", "ana", "ekle", () => Gezgin.YeniKayit(tablo));
            // The button is docked right before the title is added, so the title, as the last
            // child, fills the remaining space.
            DockPanel.SetDock(yeni, Dock.Right);
            ust.Children.Add(yeni);
        }
        ust.Children.Add(Ui.Yazi(v.Baslik, boyut: 20, kalin: true));
        var kok = Ui.Dikey(12, ust, filtreYeri, arama, Ui.Kart(tabloYeri), not);

        // Ciz renders only rows that are already loaded, so search never queries the database.
        void Ciz()
        {
            if (hata is not null)
            {
                tabloYeri.Child = Ui.Uyari(hata, "hata");
                not.Text = "";
                return;
            }
            // The query is lowercased with the same Tr.TrKucuk as each row's key, so an ordinal
            // Contains is enough.
            var q = Tr.TrKucuk(arama.Deger?.Trim());
            var gorunen = q.Length == 0 ? satirlar : satirlar.Where(s => s.Anahtar.Contains(q, StringComparison.Ordinal)).ToList();
            // The click index refers to gorunen, the filtered rows, so it opens the row that was
            // clicked rather than the loaded row at that position.
            var t = Ui.Tablo(sutunlar, gorunen.Select(s => s.Hucreler), null, i => Gezgin.Ac(tablo, gorunen[i].Id),
                q.Length == 0 ? "Kayıt yok." : "Aramaya uyan kayıt yok.", satirRengi: i => gorunen[i].Renk);
            // Wide tables get 120 per column, so 8 columns give a width of 960.
            tabloYeri.Child = sutunlar.Count > 6 ? Ui.GenisTablo(t, sutunlar.Count * 120) : t;
            not.Text = gorunen.Count + " kayıt" + (sinirda ? " · yalnız ilk " + SatirSiniri + " kayıt yüklendi, arama bunlarda yapılır; daha dar bir filtre kullanın." : "");
        }

        void Yukle()
        {
            satirlar.Clear();
            hata = null;
            try
            {
                // One row more than the limit (501) is asked for only to learn whether more exist;
                // 501 returned rows set sinirda, and only 500 are kept.
                var kayitlar = app.Listele(tablo, ListeKosulu(app, v, filtreler), v.Sira ?? "id DESC", SatirSiniri + 1);
                sinirda = kayitlar.Count > SatirSiniri;
                // With no colour rule for the table, renk stays null and rows are left uncoloured.
                app.Davranis.SatirRenkleri.TryGetValue(tablo, out var renk);
                foreach (var ham in kayitlar.Take(SatirSiniri))
                {
                    // Virtual fields are filled first, so virtual list columns show values.
                    var k = app.SanalDoldur(tablo, ham);
                    var hucreler = kolonlar.Select(a => (object?)app.Goster(tablo, a.Ad, k[a.Ad])).ToArray();
                    // Cells are joined with a newline, so a single-line query cannot match across
                    // two adjacent cells.
                    satirlar.Add((k.Id, hucreler, Tr.TrKucuk(string.Join("\n", hucreler)), renk?.Invoke(k, app)));
                }
            }
            catch (Hata e)
            {
                // A load error leaves satirlar empty, and Ciz shows the message in place of the
                // table.
                hata = e.Message;
            }
            // The clear button empties filtreler, the same dictionary that ListeKosulu reads, then
            // reloads without the filter.
            filtreYeri.Child = filtreler.Count == 0 ? null : Ui.Yatay(8,
            [
                Ui.Yazi("Filtre:", muted: true),
                .. filtreler.Select(f => Ui.Rozet((v.Alan(f.Key)?.Etiket ?? f.Key) + ": " + app.Goster(tablo, f.Key, f.Value), "mavi", true)),
                Ui.Buton("Filtreyi temizle", "hayalet", null, () => { filtreler.Clear(); Yukle(); }),
            ]);
            Ciz();
        }

        arama.Kutu.TextChanged += (_, _) => Ciz();
        Yukle();
        // Any change announced for this table reloads the list, whatever the id.
        Dinle(kok, (t, _) => { if (t == tablo) Yukle(); });
        return kok;
    }

    /// <summary>
    /// A list's condition: the filter as equalities, then each ListeKosul producer's condition (null adds nothing).
    /// A key already present gets a leading space, so both conditions hold (Uygulama.Where trims keys).
    /// </summary>
    private static Kosul ListeKosulu(Uygulama app, Varlik v, IReadOnlyDictionary<string, string> filtre)
    {
        var kosul = new Kosul();
        // Filter values go in first, so they keep their plain keys.
        foreach (var (ad, deger) in filtre) kosul[ad] = deger;
        // A table with no producers gets only the filter.
        if (!app.Davranis.ListeKosullari.TryGetValue(v.Ad, out var ureticiler)) return kosul;
        foreach (var uret in ureticiler)
            if (uret(app) is { } ek)
                foreach (var (anahtar, deger) in ek)
                {
                    var k = anahtar;
                    while (kosul.ContainsKey(k)) k = " " + k;
                    kosul[k] = deger;
                }
        return kosul;
    }

    /// <summary>Record card (detail screen) of one record.</summary>
    public static UIElement Kart(Uygulama app, string tablo, long id)
    {
        if (app.Sema.Varlik(tablo) is not { } v) return Ui.Uyari("Bilinmeyen tablo: " + tablo, "hata");
        var kok = new Border();
        void Ciz() => kok.Child = KartIcerigi(app, v, id, kok);
        Ciz();
        // An id of 0 is treated as a table-wide notice, so it also redraws the card.
        Dinle(kok, (t, i) => { if (t == tablo && (i == 0 || i == id)) Ciz(); });
        return kok;
    }

    private static UIElement KartIcerigi(Uygulama app, Varlik v, long id, FrameworkElement kok)
    {
        string tablo = v.Ad;
        // A record that no longer exists, for example one deleted while its card was open, shows
        // an empty state.
        if (app.Bul(tablo, id) is not { } ham) return Ui.Bos(v.Tekil + " bulunamadı.", "arsiv");
        // Hooks and detail sections get the record with its virtual fields.
        var k = app.SanalDoldur(tablo, ham);

        var butonlar = new WrapPanel();
        void Ekle(Button b)
        {
            b.Margin = new Thickness(0, 0, 8, 8);
            butonlar.Children.Add(b);
        }
        foreach (var belge in v.Belgeler)
            if (!app.Davranis.BelgeKosullari.TryGetValue(belge.Ad, out var izin) || izin(k, app))
                Ekle(Ui.Buton(belge.Baslik, "hayalet", "yazdir", () => Gezgin.Yazdir(tablo, id, belge.Ad)));
        for (int i = 0; i < v.Islemler.Count; i++)
        {
            var islem = v.Islemler[i];
            // Operation conditions are keyed by table and position in Islemler, so reordering the
            // schema's operations changes which condition applies.
            if (!app.Davranis.IslemKosullari.TryGetValue((tablo, i), out var izin) || izin(k, app))
                Ekle(Ui.Buton(islem.Baslik, "ikincil", null, () => Gezgin.Sayfa(islem.Sayfa, new { v = tablo, id })));
        }
        if (app.Kimlik.Izin(tablo, "yaz"))
        {
            Ekle(Ui.Buton("Düzenle", "ana", null, () => Gezgin.Duzenle(tablo, id)));
            Ekle(Ui.Buton("Sil", "ikincil", null, () => Sil(app, v, id, kok)));
        }

        // Stored and virtual fields with a value, in two columns.
        var alanlar = v.Alanlar.Where(a => DegerVar(a, k[a.Ad])).Select(a => (a.Etiket, DegerOgesi(app, tablo, a, k[a.Ad]))).ToArray();
        // The halves round up, so an odd count puts the extra field on the left: 5 fields give 3
        // left and 2 right.
        int yarim = (alanlar.Length + 1) / 2;
        var govde = Ui.Dikey(16,
            Ui.Dikey(2, Ui.Yazi(app.GorunumAdi(tablo, id), boyut: 20, kalin: true), Ui.Yazi(v.Tekil, muted: true)),
            butonlar,
            Ui.Kart(Ui.Izgara([Ui.TanimListesi(alanlar[..yarim]), Ui.TanimListesi(alanlar[yarim..])], 2, 300), "Bilgiler"));

        if (app.Davranis.DetayEkleri.TryGetValue(tablo, out var ekler))
            foreach (var ek in ekler)
            {
                UIElement bolum;
                // A section that returns null or a non-element shows a dash; a Hata becomes a
                // warning inside its own card, so the other sections still render.
                try { bolum = ek(k, app) as UIElement ?? Ui.Bos("—"); }
                catch (Hata e) { bolum = Ui.Uyari(e.Message, "hata"); }
                govde.Children.Add(Ui.Kart(bolum));
            }

        // Lines are shown only when the schema declares a line table and that table exists.
        if (v.Kalem is { } kt && app.Sema.Varlik(kt.Tablo) is { } kv)
        {
            // The back-pointer column is dropped because every line points to this record.
            var kolonlar = kv.Kolonlar.Where(a => a.Ad != kt.Baglanti).ToList();
            var satirlar = app.Kalemler(tablo, id)
                .Select(s => kolonlar.Select(a => DegerVar(a, s[a.Ad]) ? DegerOgesi(app, kv.Ad, a, s[a.Ad]) : null).ToArray());
            var t = Ui.Tablo(kolonlar.Select(a => new TabloSutunu(a.Etiket, SagaYasliMi(a))).ToList(), satirlar, emptyText: "Kalem yok.");
            govde.Children.Add(Ui.Kart(kolonlar.Count > 6 ? Ui.GenisTablo(t, kolonlar.Count * 110) : t, kv.Baslik));
        }
        return govde;
    }

    /// <summary>Asks, deletes (a Hata is shown), announces the change and returns to the table's list.</summary>
    private static void Sil(Uygulama app, Varlik v, long id, FrameworkElement kok)
    {
        // The dialog is owned by the card's window when there is one, and ownerless otherwise.
        var sahip = Window.GetWindow(kok);
        MessageBoxResult Sor(string metin, MessageBoxButton b, MessageBoxImage simge) => sahip is null
            ? MessageBox.Show(metin, v.Tekil, b, simge) : MessageBox.Show(sahip, metin, v.Tekil, b, simge);
        // Any answer but Yes cancels.
        if (Sor(app.GorunumAdi(v.Ad, id) + " silinsin mi? Bu işlem geri alınamaz.", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            app.Sil(v.Ad, id);
        }
        catch (Hata e)
        {
            // After a failed delete, nothing is announced and the screen stays.
            Sor(e.Message, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Loaded lists and cards hear about the deletion before the screen moves to the table's
        // list.
        KayitIslemleri.Duyur(v.Ad, id);
        Gezgin.Liste(v.Ad);
    }

    /// <summary>Modal form for a new record (id null) or an edit; onDegerler prefill (text values). Returns the saved id, null when cancelled.</summary>
    public static long? Form(Uygulama app, string tablo, long? id, IReadOnlyDictionary<string, string>? onDegerler, Window? sahip)
    {
        // v may be null; the window still opens, and FormIcerigi shows the unknown-table notice.
        var v = app.Sema.Varlik(tablo);
        long? sonuc = null;
        var w = new Window
        {
            Title = v is null ? tablo : id is > 0 ? v.Tekil + " düzenle" : "Yeni " + v.Tekil,
            Owner = sahip, ShowInTaskbar = false, Width = Math.Min(v?.Kalem is null ? 720 : 1080, SystemParameters.WorkArea.Width * 0.95), MinHeight = 240,
            SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height * 0.92,
            WindowStartupLocation = sahip is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        w.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        // Saving stores the id, then closes; cancelling closes with sonuc left null.
        w.Content = FormIcerigi(app, tablo, id, onDegerler, yeniId =>
        {
            sonuc = yeniId;
            w.Close();
        }, w.Close);
        // Escape cancels unless an open drop-down took it.
        w.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) w.Close();
        };
        // ShowDialog blocks until the window closes, so sonuc is final when returned.
        w.ShowDialog();
        return sonuc;
    }

    // ── Ortak ───────────────────────────────────────────────────────

    /// <summary>Calls the handler on KayitIslemleri.Degisti while the element is loaded.</summary>
    private static void Dinle(FrameworkElement oge, Action<string, long> isleyici)
    {
        oge.Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription when Loaded fires again, for
            // example after the element is re-attached.
            KayitIslemleri.Degisti -= isleyici;
            KayitIslemleri.Degisti += isleyici;
        };
        // Unloading detaches the handler, so the static event no longer reaches a screen that is
        // not shown.
        oge.Unloaded += (_, _) => KayitIslemleri.Degisti -= isleyici;
    }

    /// <summary>
    /// Numeric kinds are right-aligned in tables.
    /// </summary>
    private static bool SagaYasliMi(Alan a) => a.Tur is "tam" or "ondalik" or "para";

    /// <summary>A value worth showing: not null or blank; a reference also not 0.</summary>
    private static bool DegerVar(Alan a, object? deger) => !Cevir.NullVeyaBos(deger) && !(a.Tur == "referans" && Cevir.Bos(deger));

    /// <summary>The shown value; a reference (not to a user) is a link that opens the referenced record.</summary>
    private static object DegerOgesi(Uygulama app, string tablo, Alan a, object? deger)
    {
        var metin = app.Goster(tablo, a.Ad, deger);
        // Plain text is returned for non-references, references without a target, the user table,
        // an empty or zero value, or a target missing from the schema.
        if (a.Tur != "referans" || a.Referans is not { } hedef || hedef == "sistem_kullanici" || Cevir.Bos(deger) || app.Sema.Varlik(hedef) is null)
            return metin;
        long rid = Cevir.Tam(deger);
        // An empty display name falls back to the id, so id 42 shows "#42".
        return Ui.Baglanti(metin.Length > 0 ? metin : "#" + rid, () => Gezgin.Ac(hedef, rid));
    }
}
