namespace CY.Veri;

/// <summary>Bir tablo satırı: alan adı → değer. Olmayan alan null okunur.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }

    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    /// <summary>Missing keys read as null instead of throwing.</summary>
    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var deger) ? deger : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");

    public string Metin(string alan) => Cevir.Metin(this[alan]);

    /// <summary>Null for a missing, null or empty value.</summary>
    public string? MetinVeyaNull(string alan)
    {
        var metin = Metin(alan);
        return metin.Length == 0 ? null : metin;
    }

    public long Tam(string alan) => Cevir.Tam(this[alan]);

    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    public Kayit Kopya() => new(this);

    /// <summary>A new record with only the given fields (missing ones as null).</summary>
    public Kayit Sec(IEnumerable<string> alanlar)
    {
        var sonuc = new Kayit();
        foreach (var alan in alanlar) sonuc[alan] = this[alan];
        return sonuc;
    }
}

/// <summary>
/// Sorgu koşulu: "alan" eşitlik (liste değeri IN), "alan &lt;=", "&gt;=", "&lt;", "&gt;", "&lt;&gt;" karşılaştırma,
/// "alan ara" metin araması; ":kullanici" oturumdaki kullanıcının kimliği, null IS NULL demektir.
/// </summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }
}
