using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>
/// The theme: brushes and button styles by resource key, merged by the shell into Application.Resources.
/// The kit only refers to these keys (SetResourceReference), never to fixed colours.
/// </summary>
public static class Tema
{
    /// <summary>Named colours the pages pass: (dark shade for text, main shade for fills, light shade for backgrounds).</summary>
    public static readonly IReadOnlyDictionary<string, (string Koyu, string Ana, string Acik)> Renkler =
        new Dictionary<string, (string, string, string)>(StringComparer.Ordinal)
        {
            ["mavi"] = ("#1d4ed8", "#3b82f6", "#dbeafe"),
            ["yesil"] = ("#15803d", "#22c55e", "#dcfce7"),
            ["kirmizi"] = ("#b91c1c", "#ef4444", "#fee2e2"),
            ["sari"] = ("#a16207", "#eab308", "#fef9c3"),
            ["turuncu"] = ("#c2410c", "#f97316", "#ffedd5"),
            ["mor"] = ("#6d28d9", "#8b5cf6", "#ede9fe"),
            ["gri"] = ("#374151", "#6b7280", "#f3f4f6"),
        };

    /// <summary>Button styles by name; any other name is drawn as "ikincil".</summary>
    public static readonly string[] ButonStilleri = ["ana", "ikincil", "hayalet", "basari", "baglanti"];

    // "ana" is the brand colour; an unknown name falls back to gri.
    private static string Ad(string? renk) => renk is "ana" || (renk is not null && Renkler.ContainsKey(renk)) ? renk : "gri";

    /// <summary>Resource key of a named colour's main shade.</summary>
    public static string RenkAnahtari(string? renk) => "Renk." + Ad(renk);

    /// <summary>Resource key of a named colour's light (background) shade.</summary>
    public static string AcikAnahtari(string? renk) => "Renk." + Ad(renk) + ".acik";

    /// <summary>Resource key of a named colour's dark (text) shade.</summary>
    public static string KoyuAnahtari(string? renk) => "Renk." + Ad(renk) + ".koyu";

    /// <summary>All theme resources for the brand colour <paramref name="anaRenk"/> ("#rrggbb"; an invalid value gives slate).</summary>
    public static ResourceDictionary Kaynaklar(string anaRenk)
    {
        var d = new ResourceDictionary();
        void Firca(string anahtar, Color renk)
        {
            var f = new SolidColorBrush(renk);
            f.Freeze();
            d[anahtar] = f;
        }

        var ana = Coz(anaRenk) ?? Coz("#1f2937")!.Value;
        var anaAcik = Karistir(ana, Colors.White, 0.86);
        Firca("PageBrush", Coz("#f4f5f7")!.Value);
        Firca("CardBrush", Colors.White);
        Firca("CardAltBrush", Coz("#f8fafc")!.Value);
        Firca("LineBrush", Coz("#e5e7eb")!.Value);
        Firca("LineStrongBrush", Coz("#cbd5e1")!.Value);
        Firca("TextBrush", Coz("#111827")!.Value);
        Firca("MutedBrush", Coz("#6b7280")!.Value);
        Firca("AccentBrush", ana);
        Firca("AccentLightBrush", anaAcik);
        Firca("OnAccentBrush", Colors.White);
        Firca("DangerBrush", Coz("#dc2626")!.Value);
        Firca("DangerLightBrush", Coz("#fee2e2")!.Value);
        foreach (var (ad, (koyu, orta, acik)) in Renkler)
        {
            Firca("Renk." + ad, Coz(orta)!.Value);
            Firca("Renk." + ad + ".acik", Coz(acik)!.Value);
            Firca("Renk." + ad + ".koyu", Coz(koyu)!.Value);
        }
        Firca("Renk.ana", ana);
        Firca("Renk.ana.acik", anaAcik);
        Firca("Renk.ana.koyu", Karistir(ana, Colors.Black, 0.2));
        foreach (var stil in ButonStilleri) d["Buton." + stil] = ButonStili(stil);
        return d;
    }

    private static Color? Coz(string? hex)
    {
        try { return ColorConverter.ConvertFromString(hex ?? "") is Color c ? c : null; }
        catch (Exception e) when (e is FormatException or NotSupportedException) { return null; }
    }

    private static Color Karistir(Color a, Color b, double oran) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * oran), (byte)(a.G + (b.G - a.G) * oran), (byte)(a.B + (b.B - a.B) * oran));

    // Flat button: background, border and padding come from the style; content centred.
    private static ControlTemplate DuzSablon()
    {
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kenar.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kenar.AppendChild(icerik);
        return new ControlTemplate(typeof(Button)) { VisualTree = kenar };
    }

    private static Style ButonStili(string stil)
    {
        // (background, text, border); null background is transparent.
        var (arka, yazi, cizgi) = stil switch
        {
            "ana" => ("AccentBrush", "OnAccentBrush", "AccentBrush"),
            "basari" => ("Renk.yesil.koyu", "OnAccentBrush", "Renk.yesil.koyu"),
            "hayalet" or "baglanti" => ((string?)null, "AccentBrush", (string?)null),
            _ => ("CardBrush", "TextBrush", "LineStrongBrush"),
        };
        var s = new Style(typeof(Button));
        s.Setters.Add(new Setter(Control.TemplateProperty, DuzSablon()));
        s.Setters.Add(new Setter(Control.BackgroundProperty, arka is null ? Brushes.Transparent : new DynamicResourceExtension(arka)));
        s.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(yazi)));
        s.Setters.Add(new Setter(Control.BorderBrushProperty, cizgi is null ? Brushes.Transparent : new DynamicResourceExtension(cizgi)));
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(stil == "baglanti" ? 0 : 1)));
        s.Setters.Add(new Setter(Control.PaddingProperty, stil == "baglanti" ? new Thickness(0) : new Thickness(12, 6, 12, 6)));
        s.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        s.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // Hover: transparent styles get the light brand background, filled ones dim slightly.
        var uzerinde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        uzerinde.Setters.Add(stil == "hayalet"
            ? new Setter(Control.BackgroundProperty, new DynamicResourceExtension("AccentLightBrush"))
            : new Setter(UIElement.OpacityProperty, 0.85));
        s.Triggers.Add(uzerinde);
        var kapali = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        kapali.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        s.Triggers.Add(kapali);
        return s;
    }
}
