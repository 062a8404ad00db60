using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>A page's result with a title and header actions; the shell shows Govde under them.</summary>
public sealed class SayfaIcerigi(UIElement govde, string? baslik = null)
{
    public UIElement Govde { get; } = govde;
    public string? Baslik { get; } = baslik;
    public List<UIElement> Aksiyonlar { get; } = [];
}

/// <summary>Form field widths on the 12-column form grid.</summary>
public enum AlanGenisligi { Yarim = 6, Tam = 12 }

/// <summary>A choice: stored value, shown text, optional tooltip and named colour.</summary>
public sealed record SecimOgesi(string Deger, string Metin, string? Aciklama = null, string? Renk = null);

/// <summary>
/// A table column: header, right alignment (numbers), width ("Auto", "2*", "34"; none means "*"), minimum width,
/// and whether long text is cut with an ellipsis instead of wrapping. From text: "Başlık:sag" is right-aligned.
/// </summary>
public sealed class TabloSutunu(string baslik, bool sağaYaslı = false, string? genislik = null, double enAzGenislik = 0, bool kirp = false)
{
    public string Baslik { get; } = baslik;
    public bool SagaYasli { get; } = sağaYaslı;
    public string? Genislik { get; } = genislik;
    public double EnAzGenislik { get; } = enAzGenislik;
    public bool Kirp { get; } = kirp;

    public static implicit operator TabloSutunu(string metin) =>
        metin.EndsWith(":sag", StringComparison.Ordinal) ? new(metin[..^4], true) : new(metin);

    /// <summary>"Auto" sizes to content, "n*" takes a share of the rest, a number is pixels; anything else is "*".</summary>
    public GridLength Uzunluk()
    {
        var g = (Genislik ?? "*").Trim();
        if (g.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (g.EndsWith('*'))
            return new GridLength(g.Length == 1 ? 1 : double.TryParse(g[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pay) && pay >= 0 ? pay : 1, GridUnitType.Star);
        return double.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out var px) && px >= 0 ? new GridLength(px) : new GridLength(1, GridUnitType.Star);
    }
}

/// <summary>
/// A stack with a fixed gap (Aralik) between visible children; vertical unless Orientation says otherwise.
/// In a horizontal stack the last child gets the remaining width, so a wrapping text there wraps.
/// </summary>
public class Yigin : StackPanel
{
    public double Aralik { get; set; }

    protected override Size MeasureOverride(Size sinir)
    {
        bool dikey = Orientation == Orientation.Vertical;
        double uzun = 0, kisa = 0;
        int sayi = 0, son = SonGorunen();
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var c = InternalChildren[i];
            double kalan = Math.Max(0, sinir.Width - uzun - (sayi > 0 ? Aralik : 0));
            c.Measure(dikey ? new Size(sinir.Width, double.PositiveInfinity)
                : new Size(i == son ? kalan : double.PositiveInfinity, sinir.Height));
            if (c.Visibility == Visibility.Collapsed) continue;
            uzun += (sayi++ > 0 ? Aralik : 0) + (dikey ? c.DesiredSize.Height : c.DesiredSize.Width);
            kisa = Math.Max(kisa, dikey ? c.DesiredSize.Width : c.DesiredSize.Height);
        }
        return dikey ? new Size(kisa, uzun) : new Size(uzun, kisa);
    }

    protected override Size ArrangeOverride(Size alan)
    {
        bool dikey = Orientation == Orientation.Vertical;
        double konum = 0;
        int sayi = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            if (sayi++ > 0) konum += Aralik;
            var s = c.DesiredSize;
            c.Arrange(dikey ? new Rect(0, konum, alan.Width, s.Height) : new Rect(konum, 0, s.Width, alan.Height));
            konum += dikey ? s.Height : s.Width;
        }
        return alan;
    }

    private int SonGorunen()
    {
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
            if (InternalChildren[i].Visibility != Visibility.Collapsed) return i;
        return -1;
    }
}

/// <summary>
/// Equal-width columns (at most Sutun) with a gap; a column never gets narrower than EnAzGenislik, so a narrow
/// area shows fewer columns. Dengeli spreads the items evenly over the rows (5 items in 4 columns: 3 + 2).
/// Items in a row share the row's height.
/// </summary>
public sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; init; } = 2;
    public double Aralik { get; init; } = 12;
    public double EnAzGenislik { get; init; }
    public bool Dengeli { get; init; }

    private int SutunSayisi(double genislik)
    {
        int n = Math.Max(1, Sutun), adet = InternalChildren.Count;
        if (EnAzGenislik > 0 && !double.IsInfinity(genislik))
            n = Math.Clamp((int)((genislik + Aralik) / (EnAzGenislik + Aralik)), 1, n);
        if (Dengeli && adet > 0)
        {
            int satir = (adet + n - 1) / n;
            n = (adet + satir - 1) / satir;
        }
        return n;
    }

    private double HucreGenisligi(double genislik, int n) =>
        double.IsInfinity(genislik) ? double.PositiveInfinity : Math.Max(0, (genislik - Aralik * (n - 1)) / n);

    protected override Size MeasureOverride(Size sinir)
    {
        int n = SutunSayisi(sinir.Width);
        double hucre = HucreGenisligi(sinir.Width, n), enGenis = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(new Size(hucre, double.PositiveInfinity));
            enGenis = Math.Max(enGenis, c.DesiredSize.Width);
        }
        double yukseklik = SatirYukseklikleri(n).Sum() + Aralik * Math.Max(0, SatirSayisi(n) - 1);
        return new Size(double.IsInfinity(sinir.Width) ? enGenis * n + Aralik * (n - 1) : sinir.Width, yukseklik);
    }

    protected override Size ArrangeOverride(Size alan)
    {
        int n = SutunSayisi(alan.Width);
        double hucre = HucreGenisligi(alan.Width, n), y = 0;
        var yukseklikler = SatirYukseklikleri(n);
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int satir = i / n, sutun = i % n;
            if (sutun == 0 && satir > 0) y += yukseklikler[satir - 1] + Aralik;
            InternalChildren[i].Arrange(new Rect(sutun * (hucre + Aralik), y, hucre, yukseklikler[satir]));
        }
        return alan;
    }

    private int SatirSayisi(int n) => (InternalChildren.Count + n - 1) / n;

    private double[] SatirYukseklikleri(int n)
    {
        var h = new double[SatirSayisi(n)];
        for (int i = 0; i < InternalChildren.Count; i++) h[i / n] = Math.Max(h[i / n], InternalChildren[i].DesiredSize.Height);
        return h;
    }
}

/// <summary>A labelled input: the label (with " *" when required) above the control.</summary>
public abstract class EtiketliAlan : StackPanel
{
    protected EtiketliAlan(string? etiket, bool zorunlu = false)
    {
        if (string.IsNullOrEmpty(etiket)) return;
        var t = new TextBlock { Text = etiket + (zorunlu ? " *" : ""), FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Children.Add(t);
    }
}

/// <summary>Label + date picker.</summary>
public sealed class TarihAlani : EtiketliAlan
{
    public TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        Secici = new DatePicker { SelectedDate = deger };
        Children.Add(Secici);
    }

    public DatePicker Secici { get; }

    public DateTime? Deger { get => Secici.SelectedDate; set => Secici.SelectedDate = value; }
}

/// <summary>Label + combo box. With an empty-choice text the list starts with that choice, whose value is null.</summary>
public sealed class SecimAlani : EtiketliAlan
{
    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? atilanMetin = null) : base(etiket)
    {
        Kutu = new ComboBox();
        if (atilanMetin is not null) Kutu.Items.Add(new ComboBoxItem { Content = atilanMetin });
        foreach (var s in secenekler)
        {
            var oge = new ComboBoxItem { Content = s.Metin, Tag = s.Deger, ToolTip = s.Aciklama };
            if (s.Renk is not null) oge.SetResourceReference(Control.ForegroundProperty, Tema.KoyuAnahtari(s.Renk));
            Kutu.Items.Add(oge);
        }
        SeciliDeger = secili;
        Children.Add(Kutu);
    }

    public ComboBox Kutu { get; }

    /// <summary>The chosen value; null for the empty choice. An unknown value selects the empty choice (or nothing).</summary>
    public string? SeciliDeger
    {
        get => (Kutu.SelectedItem as ComboBoxItem)?.Tag as string;
        set
        {
            var ogeler = Kutu.Items.OfType<ComboBoxItem>().ToList();
            Kutu.SelectedItem = ogeler.FirstOrDefault(o => value is not null && Equals(o.Tag, value))
                                ?? ogeler.FirstOrDefault(o => o.Tag is null);
        }
    }
}

/// <summary>Label + text box; the placeholder shows while the box is empty; EnFazla is the maximum length (0: none).</summary>
public sealed class MetinAlani : EtiketliAlan
{
    public MetinAlani(string? etiket, string? deger = null, string? atilanMetin = null, bool bosOlamaz = false) : base(etiket, bosOlamaz)
    {
        BosOlamaz = bosOlamaz;
        Kutu = new TextBox { Text = deger ?? "", Padding = new Thickness(4, 3, 4, 3) };
        if (string.IsNullOrEmpty(atilanMetin))
        {
            Children.Add(Kutu);
            return;
        }
        var ipucu = new TextBlock
        {
            Text = atilanMetin, IsHitTestVisible = false, Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        ipucu.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        void Guncelle() => ipucu.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        Children.Add(new Grid { Children = { Kutu, ipucu } });
    }

    public TextBox Kutu { get; }

    public bool BosOlamaz { get; }

    public string? Deger { get => Kutu.Text; set => Kutu.Text = value ?? ""; }

    public int EnFazla { get => Kutu.MaxLength; set => Kutu.MaxLength = value; }
}

/// <summary>A check box with a wrapping caption; Deger is its checked state.</summary>
public sealed class OnayAlani : CheckBox
{
    public OnayAlani(string metin, bool deger = false)
    {
        Content = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap };
        IsChecked = deger;
        VerticalContentAlignment = VerticalAlignment.Center;
        SetResourceReference(ForegroundProperty, "TextBrush");
    }

    public bool Deger { get => IsChecked == true; set => IsChecked = value; }
}
