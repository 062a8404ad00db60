using System.IO;
using CY.Veri;
using PdfSharpCore.Fonts;

namespace CY.Belge;

/// <summary>
/// The documents' font from the system font folders: Arial where it is installed (Windows),
/// otherwise DejaVu Sans (Linux). Every family PdfSharpCore asks for resolves to this one.
/// </summary>
internal sealed class YaziTipi : IFontResolver
{
    // Family → files for regular, bold, italic, bold italic.
    private static readonly (string Aile, string[] Dosyalar)[] Adaylar =
    [
        ("Arial", ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"]),
        ("DejaVu Sans", ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"]),
    ];

    private static readonly Lazy<(string Aile, string?[] Yollar)?> Bulunan = new(Bul);
    private static readonly Lock Kilit = new();
    private static bool kuruldu;

    /// <summary>The family the documents use; "Arial" when no candidate is installed (Kur then fails).</summary>
    public static string Aile => Bulunan.Value?.Aile ?? "Arial";

    /// <summary>Installs the resolver once for the process; a Hata when neither family is installed.</summary>
    public static void Kur()
    {
        lock (Kilit)
        {
            if (kuruldu) return;
            if (Bulunan.Value is null) throw new Hata("Belge yazı tipi bulunamadı: Arial ya da DejaVu Sans kurulu olmalı.");
            GlobalFontSettings.FontResolver = new YaziTipi();
            kuruldu = true;
        }
    }

    public string DefaultFontName => Aile;

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var yollar = Bulunan.Value?.Yollar;
        if (yollar is null) return null;
        int istenen = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
        if (yollar[istenen] is not null) return new FontResolverInfo(Aile + "#" + istenen);
        // A missing style is simulated from the regular face.
        return new FontResolverInfo(Aile + "#0", isBold, isItalic);
    }

    public byte[]? GetFont(string faceName)
    {
        var yollar = Bulunan.Value?.Yollar;
        // Face names are "<family>#<style index>".
        var i = faceName.Length > 0 ? faceName[^1] - '0' : -1;
        return yollar is not null && i is >= 0 and < 4 && yollar[i] is { } yol ? File.ReadAllBytes(yol) : null;
    }

    /// <summary>The first candidate whose regular file is in a font folder.</summary>
    private static (string, string?[])? Bul()
    {
        var dosyalar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var klasor in Klasorler().Where(Directory.Exists))
        {
            try
            {
                foreach (var yol in Directory.EnumerateFiles(klasor, "*.ttf", SearchOption.AllDirectories))
                    dosyalar.TryAdd(Path.GetFileName(yol), yol);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is skipped.
            }
        }
        foreach (var (aile, adlar) in Adaylar)
            if (dosyalar.ContainsKey(adlar[0]))
                return (aile, adlar.Select(ad => dosyalar.GetValueOrDefault(ad)).ToArray());
        return null;
    }

    private static IEnumerable<string> Klasorler()
    {
        var ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            yield break;
        }
        yield return "/usr/share/fonts";
        yield return "/usr/local/share/fonts";
        yield return Path.Combine(ev, ".fonts");
        yield return Path.Combine(ev, ".local", "share", "fonts");
        yield return "/Library/Fonts";
        yield return "/System/Library/Fonts";
    }
}
