using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The page kit: plain WPF building blocks the sector's pages call (also through using static).
/// Colours are theme keys (Tema); named colours are mavi, yesil, kirmizi, sari, turuncu, mor, gri and ana.
/// </summary>
public static class Ui
{
    // Icon names shown as a text glyph; an unknown name shows nothing.
    private static readonly Dictionary<string, string> Simgeler = new(StringComparer.Ordinal)
    {
        ["terazi"] = "⚖", ["takvim"] = "▦", ["para"] = "₺", ["mesaj"] = "✉", ["hedef"] = "◎", ["kilit"] = "⚿",
        ["sertifika"] = "✓", ["yenile"] = "↻", ["belge"] = "▤", ["onay"] = "✔", ["uyari"] = "⚠", ["arsiv"] = "▣",
        ["kullanicilar"] = "☺", ["alet"] = "⚙", ["ara"] = "⌕", ["ekle"] = "+", ["filtre"] = "▽", ["indir"] = "⤓",
        ["yazdir"] = "⎙", ["grafik"] = "▥", ["geri"] = "←", ["ileri"] = "→", ["saat"] = "◷", ["whatsapp"] = "✆",
        ["kitap"] = "▤", ["olcu"] = "◔",
    };

    internal static string? Simge(string? ad) => ad is not null && Simgeler.TryGetValue(ad, out var s) ? s : null;

    // Option codes with a common meaning get a colour in SecimRozeti; others are blue.
    private static string SecimRengi(string kod) => kod switch
    {
        "uygun" or "kabul" or "olumlu" or "tamamlandi" or "sonuclar_islendi" or "aktif" => "yesil",
        "uygun_degil" or "red" or "ret" or "iptal" or "kayip" or "fire" or "ulasilamadi" or "baska_servis" => "kirmizi",
        "taslak" or "eksik" or "bekliyor" or "hazirlaniyor" or "dusunuyor" => "sari",
        "kapandi" or "kullanildi" => "gri",
        _ => "mavi",
    };

    private static Border Cerceve(UIElement icerik, string? arka, string? cizgi, Thickness dolgu, double kose)
    {
        var b = new Border { Child = icerik, Padding = dolgu, CornerRadius = new CornerRadius(kose), BorderThickness = new Thickness(cizgi is null ? 0 : 1) };
        if (arka is not null) b.SetResourceReference(Border.BackgroundProperty, arka);
        if (cizgi is not null) b.SetResourceReference(Border.BorderBrushProperty, cizgi);
        return b;
    }

    /// <summary>Text in the theme's text colour; muted uses the secondary colour; atlam wraps, otherwise long text ends in "…".</summary>
    public static TextBlock Yazi(string metin, bool muted = false, double boyut = 13, bool kalin = false, bool atlam = false)
    {
        var t = new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = atlam ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = atlam ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, muted ? "MutedBrush" : "TextBrush");
        return t;
    }

    /// <summary>One wrapping text from parts: a string, or a (text, bold) tuple.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        foreach (var p in parcalar)
            t.Inlines.Add(p is ValueTuple<string, bool> v
                ? new Run(v.Item1) { FontWeight = v.Item2 ? FontWeights.SemiBold : FontWeights.Normal }
                : new Run(Cevir.Metin(p)));
        return t;
    }

    /// <summary>Small muted wrapping hint text.</summary>
    public static TextBlock Ipucu(string metin) => Yazi(metin, muted: true, boyut: 12, atlam: true);

    /// <summary>A card: an optional title row (title left, optional action right) above the content.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null)
    {
        var govde = new Yigin { Aralik = 12 };
        if (baslik is not null || aksiyon is not null)
        {
            var ust = new DockPanel();
            if (aksiyon is not null)
            {
                DockPanel.SetDock(aksiyon, Dock.Right);
                ust.Children.Add(aksiyon);
            }
            var b = Yazi(baslik ?? "", boyut: 14.5, kalin: true, atlam: true);
            b.VerticalAlignment = VerticalAlignment.Center;
            b.Margin = new Thickness(0, 0, 12, 0);
            ust.Children.Add(b);
            govde.Children.Add(ust);
        }
        govde.Children.Add(icerik);
        return Cerceve(govde, "CardBrush", "LineBrush", new Thickness(16), 10);
    }

    /// <summary>A titled section without a frame (record detail sections).</summary>
    public static Yigin Bolum(string baslik, UIElement icerik) => Dikey(10, Yazi(baslik, boyut: 14.5, kalin: true), icerik);

    /// <summary>A pill badge in a named colour: solid (white text), or soft (light background, dark text).</summary>
    public static Border Rozet(string metin, string renk, bool yumusak = false)
    {
        var t = new TextBlock { Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, yumusak ? Tema.KoyuAnahtari(renk) : "OnAccentBrush");
        var b = Cerceve(t, yumusak ? Tema.AcikAnahtari(renk) : Tema.KoyuAnahtari(renk), null, new Thickness(8, 2, 8, 2), 10);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>A soft badge with the option's label from the schema (the code when it has none); a muted "—" when empty.</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        var kod = Cevir.Metin(deger);
        if (kod.Length == 0) return Yazi("—", muted: true);
        var secenekler = app.Varlik(tablo).Alan(alan)?.Secenekler;
        return Rozet(secenekler is not null && secenekler.TryGetValue(kod, out var etiket) ? etiket : kod, SecimRengi(kod), true);
    }

    /// <summary>A stat tile: icon in the colour's light circle, caption, value and an optional note; clickable with onTiklama.</summary>
    public static Border Istatistik(string baslik, string deger, string? ikon, string renk, string? alt = null, Action? onTiklama = null)
    {
        var glif = new TextBlock { Text = Simge(ikon) ?? "", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        glif.SetResourceReference(TextBlock.ForegroundProperty, Tema.KoyuAnahtari(renk));
        var simge = Cerceve(glif, Tema.AcikAnahtari(renk), null, new Thickness(0), 18);
        simge.Width = simge.Height = 36;
        simge.VerticalAlignment = VerticalAlignment.Top;
        simge.Margin = new Thickness(0, 0, 12, 0);
        var metinler = Dikey(2, Yazi(baslik, muted: true, boyut: 12), Yazi(deger, boyut: 20, kalin: true));
        if (!string.IsNullOrEmpty(alt)) metinler.Children.Add(Yazi(alt, muted: true, boyut: 11.5, atlam: true));
        var sira = new DockPanel();
        DockPanel.SetDock(simge, Dock.Left);
        sira.Children.Add(simge);
        sira.Children.Add(metinler);
        var kart = Cerceve(sira, "CardBrush", "LineBrush", new Thickness(14, 12, 14, 12), 10);
        if (onTiklama is not null) Tiklanabilir(kart, onTiklama, "LineStrongBrush");
        return kart;
    }

    /// <summary>A vertical stack with a gap between items.</summary>
    public static Yigin Dikey(double aralik = 16, params UIElement[] ogeler)
    {
        var y = new Yigin { Aralik = aralik };
        foreach (var o in ogeler) y.Children.Add(o);
        return y;
    }

    /// <summary>A horizontal row with a gap; the given items are centred vertically unless they set an alignment.</summary>
    public static Yigin Yatay(double aralik = 8, params UIElement[] ogeler)
    {
        var y = new Yigin { Aralik = aralik, Orientation = Orientation.Horizontal };
        foreach (var o in ogeler)
        {
            if (o is FrameworkElement f && f.VerticalAlignment == VerticalAlignment.Stretch) f.VerticalAlignment = VerticalAlignment.Center;
            y.Children.Add(o);
        }
        return y;
    }

    /// <summary>Items in equal columns (at most <paramref name="sutun"/>); sutunGenisligi is a column's least width.</summary>
    public static IzgaraPaneli Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double sutunGenisligi = 0)
    {
        var p = new IzgaraPaneli { Sutun = sutun, Aralik = 12, EnAzGenislik = sutunGenisligi };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>Items in equal columns spread evenly over the rows; columns drop below enAzGenislik.</summary>
    public static IzgaraPaneli DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 12, double enAzGenislik = 180)
    {
        var p = new IzgaraPaneli { Sutun = sutun, Aralik = aralik, EnAzGenislik = enAzGenislik, Dengeli = true };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    private static TextBlock IkonluMetin(string metin, string? ikon)
    {
        var t = new TextBlock();
        if (Simge(ikon) is { } s) t.Inlines.Add(new Run(s + "  "));
        t.Inlines.Add(new Run(metin));
        return t;
    }

    /// <summary>A button in a theme style: ana, ikincil, hayalet or basari (any other name is ikincil).</summary>
    public static Button Buton(string metin, string stil = "ikincil", string? icon = null, Action? tikla = null, string? ipucu = null)
    {
        var b = new Button { Content = IkonluMetin(metin, icon), ToolTip = ipucu };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton." + (stil is "ana" or "hayalet" or "basari" ? stil : "ikincil"));
        if (tikla is not null) b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Link-like text that runs the action.</summary>
    public static Button Baglanti(string metin, Action tikla)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = metin, TextTrimming = TextTrimming.CharacterEllipsis },
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton.baglanti");
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>
    /// Makes an element clickable: hand cursor, the action on left-button release, and while hovered a Border
    /// takes the border brush of <paramref name="vurguAnahtari"/>.
    /// </summary>
    public static void Tiklanabilir(FrameworkElement oge, Action tikla, string? vurguAnahtari = null)
    {
        oge.Cursor = Cursors.Hand;
        // Empty areas must be hit-testable; a background set by the caller (even by resource) stays.
        if (oge is Border zemin && zemin.ReadLocalValue(Border.BackgroundProperty) == DependencyProperty.UnsetValue)
            zemin.Background = Brushes.Transparent;
        oge.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            tikla();
        };
        if (vurguAnahtari is null || oge is not Border kenar) return;
        Brush? eski = null;
        kenar.MouseEnter += (_, _) =>
        {
            eski = kenar.BorderBrush;
            kenar.SetResourceReference(Border.BorderBrushProperty, vurguAnahtari);
        };
        kenar.MouseLeave += (_, _) => kenar.BorderBrush = eski;
    }

    /// <summary>A notice box by kind: hata (red), uyari (yellow), bilgi (blue), basari (green); optional bold title.</summary>
    public static Border Uyari(string metin, string tur = "uyari", string? baslik = null)
    {
        string renk = tur switch { "hata" => "kirmizi", "bilgi" => "mavi", "basari" => "yesil", _ => "sari" };
        var icerik = Dikey(4);
        if (!string.IsNullOrEmpty(baslik)) icerik.Children.Add(Yazi(baslik, kalin: true, atlam: true));
        icerik.Children.Add(Yazi(metin, atlam: true));
        foreach (TextBlock t in icerik.Children) t.SetResourceReference(TextBlock.ForegroundProperty, Tema.KoyuAnahtari(renk));
        return Cerceve(icerik, Tema.AcikAnahtari(renk), Tema.RenkAnahtari(renk), new Thickness(12, 10, 12, 10), 8);
    }

    /// <summary>Empty state: the icon glyph, the message and an optional action, centred.</summary>
    public static Yigin Bos(string metin, string? ikon = null, UIElement? aksiyon = null)
    {
        var y = Dikey(8);
        y.Margin = new Thickness(0, 16, 0, 16);
        if (Simge(ikon) is { } s)
        {
            var glif = Yazi(s, muted: true, boyut: 24);
            glif.HorizontalAlignment = HorizontalAlignment.Center;
            y.Children.Add(glif);
        }
        var t = Yazi(metin, muted: true, atlam: true);
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        y.Children.Add(t);
        if (aksiyon is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
        if (aksiyon is not null) y.Children.Add(aksiyon);
        return y;
    }

    /// <summary>Two lines: the first (bold when asked), the second muted, in the brush of renkAnahtari when given.</summary>
    public static Yigin IkiSatir(string ust, string? alt = null, bool kalin = false, string? renkAnahtari = null)
    {
        var y = Dikey(1, Yazi(ust, kalin: kalin));
        if (string.IsNullOrEmpty(alt)) return y;
        var a = Yazi(alt, muted: true, boyut: 11.5, atlam: true);
        if (renkAnahtari is not null) a.SetResourceReference(TextBlock.ForegroundProperty, renkAnahtari);
        y.Children.Add(a);
        return y;
    }

    /// <summary>Label/value rows: muted labels in the first column; a value is text ("—" when empty) or an element.</summary>
    public static Grid TanimListesi(params (string Etiket, object? Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (etiket, deger) in satirlar)
        {
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(etiket, muted: true);
            e.Margin = new Thickness(0, 0, 16, 8);
            Grid.SetRow(e, r);
            g.Children.Add(e);
            var d = new Border { Child = deger as UIElement ?? Yazi(Cevir.Metin(deger) is { Length: > 0 } m ? m : "—", atlam: true), Padding = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(d, r);
            Grid.SetColumn(d, 1);
            g.Children.Add(d);
        }
        return g;
    }

    /// <summary>A segmented switch: one button per choice, the selected one filled.</summary>
    public static Border Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> secenekler)
    {
        var sira = Yatay(2);
        foreach (var (metin, secili, tikla) in secenekler) sira.Children.Add(Buton(metin, secili ? "ana" : "hayalet", null, tikla));
        var kutu = Cerceve(sira, "CardAltBrush", "LineBrush", new Thickness(3), 9);
        kutu.HorizontalAlignment = HorizontalAlignment.Left;
        return kutu;
    }

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => new(etiket, deger);

    /// <summary>A choice box; atilanMetin is the first, empty choice (value null).</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? atilanMetin = null) =>
        new(etiket, secenekler, secili, atilanMetin);

    /// <summary>A text box; atilanMetin is the placeholder, bosOlamaz marks the label as required.</summary>
    public static MetinAlani Metin(string? etiket, string? deger = null, string? atilanMetin = null, bool bosOlamaz = false) =>
        new(etiket, deger, atilanMetin, bosOlamaz);

    public static OnayAlani OnayKutusu(string metin, bool deger = false) => new(metin, deger);

    /// <summary>A bar filled to <paramref name="oran"/> (0..1) in a named colour.</summary>
    public static Border IlerlemeCubugu(double oran, string renk = "ana", double yukseklik = 8)
    {
        oran = double.IsNaN(oran) ? 0 : Math.Clamp(oran, 0, 1);
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        izgara.Children.Add(Cerceve(new Grid(), Tema.RenkAnahtari(renk), null, new Thickness(0), yukseklik / 2));
        var iz = Cerceve(izgara, "LineBrush", null, new Thickness(0), yukseklik / 2);
        iz.Height = yukseklik;
        return iz;
    }

    /// <summary>Horizontal bars of (label, value), the largest value full length; bicim "para" shows money, else a number.</summary>
    public static Yigin CubukGrafik(IEnumerable<(string Etiket, double Deger)> veriler, string bicim = "sayi", double etiketGenisligi = 160, string renk = "ana")
    {
        var liste = veriler.ToList();
        double enBuyuk = liste.Count == 0 ? 0 : liste.Max(x => x.Deger);
        var grafik = Dikey(8);
        foreach (var (etiket, deger) in liste)
        {
            var satir = new Grid();
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(etiketGenisligi) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 48 });
            var e = Yazi(etiket);
            e.ToolTip = etiket;
            e.VerticalAlignment = VerticalAlignment.Center;
            satir.Children.Add(e);
            var cubuk = IlerlemeCubugu(enBuyuk > 0 ? deger / enBuyuk : 0, renk, 12);
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            cubuk.Margin = new Thickness(8, 0, 12, 0);
            Grid.SetColumn(cubuk, 1);
            satir.Children.Add(cubuk);
            var d = Yazi(bicim == "para" ? Tr.ParaBicim(deger) : Tr.SayiKisa(deger, 2), kalin: true);
            d.HorizontalAlignment = HorizontalAlignment.Right;
            d.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(d, 2);
            satir.Children.Add(d);
            grafik.Children.Add(satir);
        }
        return grafik;
    }

    /// <summary>A wide table scrolls sideways below <paramref name="enAzGenislik"/>; the mouse wheel still scrolls the page.</summary>
    public static ScrollViewer GenisTablo(UIElement tablo, double enAzGenislik)
    {
        var k = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Child = tablo, MinWidth = enAzGenislik },
        };
        k.PreviewMouseWheel += (_, e) =>
        {
            if (e.Handled) return;
            e.Handled = true;
            (VisualTreeHelper.GetParent(k) as UIElement)?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                { RoutedEvent = UIElement.MouseWheelEvent, Source = k });
        };
        return k;
    }

    /// <summary>A 12-column form: each field spans its width; a field that does not fit starts the next row.</summary>
    public static Grid Form(IEnumerable<(UIElement Alan, int Sutun)> alanlar)
    {
        var g = new Grid { Margin = new Thickness(-6, 0, -6, -10) };
        for (int i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 12;
        foreach (var (alan, genislik) in alanlar)
        {
            int s = Math.Clamp(genislik, 1, 12);
            if (sutun + s > 12)
            {
                satir++;
                sutun = 0;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            var hucre = new Border { Child = alan, Padding = new Thickness(6, 0, 6, 10) };
            Grid.SetRow(hucre, satir);
            Grid.SetColumn(hucre, sutun);
            Grid.SetColumnSpan(hucre, s);
            g.Children.Add(hucre);
            sutun += s;
        }
        return g;
    }

    /// <summary>The same form with half / full widths.</summary>
    public static Grid Form(IEnumerable<(UIElement Alan, AlanGenisligi Genislik)> alanlar) =>
        Form(alanlar.Select(a => (a.Alan, (int)a.Genislik)));

    /// <summary>
    /// A table on one Grid: a header row (unless baslikGoster is false), a row per item whose cells are text or
    /// elements (null leaves a cell empty), an optional footer row (text in bold), and the empty text when there
    /// are no rows. onClick gets the clicked row's index (clicks taken by buttons and inputs in a cell do not count);
    /// satirRengi tints a row with a named colour; zebra shades every other row.
    /// </summary>
    public static Grid Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? altSatir = null,
        Action<int>? onClick = null, string? emptyText = null, bool baslikGoster = true, Func<int, string?>? satirRengi = null, bool zebra = false)
    {
        var g = new Grid { Background = Brushes.Transparent };
        foreach (var s in sutunlar) g.ColumnDefinitions.Add(new ColumnDefinition { Width = s.Uzunluk(), MinWidth = s.EnAzGenislik });
        int sutunSayisi = Math.Max(1, sutunlar.Count);

        Border Zemin(string? arka, string cizgi, bool ustte)
        {
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var z = new Border { BorderThickness = ustte ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 1) };
            z.SetResourceReference(Border.BorderBrushProperty, cizgi);
            if (arka is not null) z.SetResourceReference(Border.BackgroundProperty, arka);
            Grid.SetRow(z, r);
            Grid.SetColumnSpan(z, sutunSayisi);
            g.Children.Add(z);
            return z;
        }

        void Hucre(object deger, int sutun, bool kalin)
        {
            var s = sutunlar[sutun];
            UIElement oge;
            if (deger is UIElement u) oge = u;
            else
            {
                var t = Yazi(Cevir.Metin(deger), kalin: kalin, atlam: !s.Kirp);
                if (s.SagaYasli) t.TextAlignment = TextAlignment.Right;
                oge = t;
            }
            var kutu = new Border
            {
                Child = oge, Padding = new Thickness(8, 7, 8, 7), VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = s.SagaYasli ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
            };
            Grid.SetRow(kutu, g.RowDefinitions.Count - 1);
            Grid.SetColumn(kutu, sutun);
            g.Children.Add(kutu);
        }

        void Doldur(object?[] hucreler, bool kalin)
        {
            for (int c = 0; c < Math.Min(hucreler.Length, sutunlar.Count); c++)
                if (hucreler[c] is { } h) Hucre(h, c, kalin);
        }

        if (baslikGoster && sutunlar.Count > 0)
        {
            Zemin(null, "LineStrongBrush", false);
            for (int c = 0; c < sutunlar.Count; c++) Hucre(Yazi(sutunlar[c].Baslik, muted: true, boyut: 12, kalin: true), c, false);
        }

        int ilk = g.RowDefinitions.Count;
        var zeminler = new List<Border>();
        var arkalar = new List<string?>();
        foreach (var satir in satirlar)
        {
            int i = zeminler.Count;
            string? arka = satirRengi?.Invoke(i) is { } renk ? Tema.AcikAnahtari(renk) : zebra && i % 2 == 1 ? "CardAltBrush" : null;
            zeminler.Add(Zemin(arka, "LineBrush", false));
            arkalar.Add(arka);
            Doldur(satir, false);
        }

        if (zeminler.Count == 0)
        {
            Zemin(null, "LineBrush", false);
            var bos = Yazi(emptyText ?? "Kayıt yok.", muted: true, atlam: true);
            bos.Margin = new Thickness(8, 12, 8, 12);
            Grid.SetRow(bos, g.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(bos, sutunSayisi);
            g.Children.Add(bos);
        }

        if (altSatir is not null)
        {
            Zemin(null, "LineStrongBrush", true);
            Doldur(altSatir, true);
        }

        if (onClick is null || zeminler.Count == 0) return g;

        // The data row under the pointer, from the rows' laid-out heights; -1 outside the data rows.
        int VeriSatiri(double y)
        {
            double ust = 0;
            for (int r = 0; r < g.RowDefinitions.Count; r++)
            {
                double alt = ust + g.RowDefinitions[r].ActualHeight;
                if (y >= ust && y < alt) return r >= ilk && r < ilk + zeminler.Count ? r - ilk : -1;
                ust = alt;
            }
            return -1;
        }

        void Boya(int i, bool vurgu)
        {
            if (i < 0) return;
            if ((vurgu ? "AccentLightBrush" : arkalar[i]) is { } anahtar) zeminler[i].SetResourceReference(Border.BackgroundProperty, anahtar);
            else zeminler[i].ClearValue(Border.BackgroundProperty);
        }

        int uzerinde = -1;
        g.MouseMove += (_, e) =>
        {
            int i = VeriSatiri(e.GetPosition(g).Y);
            if (i == uzerinde) return;
            Boya(uzerinde, false);
            Boya(i, true);
            uzerinde = i;
            g.Cursor = i >= 0 ? Cursors.Hand : null;
        };
        g.MouseLeave += (_, _) =>
        {
            Boya(uzerinde, false);
            uzerinde = -1;
            g.Cursor = null;
        };
        g.MouseLeftButtonUp += (_, e) =>
        {
            if (VeriSatiri(e.GetPosition(g).Y) is var i and >= 0) onClick(i);
        };
        return g;
    }
}
