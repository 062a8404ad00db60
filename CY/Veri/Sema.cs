using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace CY.Veri;

/// <summary>Sektör şeması (sektor.json): tablolar, alanlar, sayfalar, raporlar, sektör ayarları, roller.</summary>
public sealed class Sema
{
    public List<Varlik> Tablolar { get; set; } = [];
    public List<SayfaTanimi> Sayfalar { get; set; } = [];
    public List<SayfaTanimi> Raporlar { get; set; } = [];
    public List<Alan> Ayarlar { get; set; } = [];
    public List<RolTanimi> Roller { get; set; } = [];

    public Varlik? Varlik(string ad) => Tablolar.FirstOrDefault(t => t.Ad == ad);

    public static Sema Oku(string json) => JsonSerializer.Deserialize<Sema>(json, new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
    }) ?? throw new InvalidOperationException("Şema okunamadı.");

    /// <summary>Reads the sector's embedded sektor.json.</summary>
    public static Sema Yukle(Assembly derleme)
    {
        var ad = derleme.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("sektor.json", StringComparison.Ordinal))
                 ?? throw new InvalidOperationException("sektor.json bulunamadı: " + derleme.GetName().Name);
        using var akis = derleme.GetManifestResourceStream(ad)!;
        using var okuyucu = new StreamReader(akis);
        return Oku(okuyucu.ReadToEnd());
    }
}

public sealed class Varlik
{
    public string Ad { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Tekil { get; set; } = "";
    public string? Menu { get; set; }
    public string? Gorunum { get; set; }
    public string? Sira { get; set; }
    public NumaraTanimi? Numara { get; set; }
    public KalemTanimi? Kalem { get; set; }
    /// <summary>"kdv" (line net/VAT totals) or "harc" (sum of line fees).</summary>
    public string? Toplam { get; set; }
    public List<SayfaTanimi> Belgeler { get; set; } = [];
    public List<IslemTanimi> Islemler { get; set; } = [];
    public List<Alan> Alanlar { get; set; } = [];

    public Alan? Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad);

    /// <summary>Stored (not virtual) fields.</summary>
    public IEnumerable<Alan> Kolonlar => Alanlar.Where(a => !a.Sanal);
}

public sealed class Alan
{
    public string Ad { get; set; } = "";
    public string Etiket { get; set; } = "";
    /// <summary>metin, uzun_metin, tam, ondalik, para, tarih, tarih_saat, saat, bayrak, secim, coklu_secim, yil, referans.</summary>
    public string Tur { get; set; } = "metin";
    public OrderedDictionary<string, string>? Secenekler { get; set; }
    public string? Referans { get; set; }
    public JsonElement? Varsayilan { get; set; }
    public bool Liste { get; set; }
    public bool Zorunlu { get; set; }
    public bool SaltOkunur { get; set; }
    public bool Sanal { get; set; }

    public bool SayiMi => Tur is "tam" or "ondalik" or "para" or "bayrak" or "referans";

    /// <summary>The insert default; "@simdi" is now and "@bugun" today.</summary>
    public object? VarsayilanDeger() => Varsayilan switch
    {
        { ValueKind: JsonValueKind.Number } v => v.TryGetInt64(out var l) ? l : v.GetDecimal(),
        { ValueKind: JsonValueKind.String } v => v.GetString() switch { "@simdi" => Tr.Simdi(), "@bugun" => Tr.Bugun(), var s => s },
        { ValueKind: JsonValueKind.True } => 1L,
        { ValueKind: JsonValueKind.False } => 0L,
        _ => null,
    };

    /// <summary>A date typed as 'yyyy-MM-dd' (a time part is dropped) or 'dd.MM.yyyy', as 'yyyy-MM-dd'; null otherwise.</summary>
    public static string? TarihCoz(string? metin)
    {
        metin = (metin ?? "").Trim();
        if (metin.Length > 10 && metin[4] == '-') metin = metin[..10];
        return DateTime.TryParseExact(metin, ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }
}

/// <summary>Auto-number: "bicim" with {yil} (this year) and {n} (next number, zero-padded to "hane").</summary>
public sealed class NumaraTanimi
{
    public string Alan { get; set; } = "";
    public string Bicim { get; set; } = "{n}";
    public int Hane { get; set; } = 4;
}

public sealed class KalemTanimi
{
    public string Tablo { get; set; } = "";
    public string Baglanti { get; set; } = "";
}

public sealed class SayfaTanimi
{
    public string Ad { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string? Menu { get; set; }
}

/// <summary>A record action: opens a page with v = table and id = record id.</summary>
public sealed class IslemTanimi
{
    public string Baslik { get; set; } = "";
    public string Sayfa { get; set; } = "";
}

public sealed class RolTanimi
{
    public string Ad { get; set; } = "";
    public string Etiket { get; set; } = "";
    public List<string> Yaz { get; set; } = [];
    public List<string>? Oku { get; set; }
}
