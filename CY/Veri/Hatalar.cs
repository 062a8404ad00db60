namespace CY.Veri;

/// <summary>İş kuralı hatası: kullanıcıya mesajıyla gösterilir, işlem geri alınır.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan doğrulama hatası: alan adı → mesaj.</summary>
public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(Dictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;

    public Dictionary<string, string> Hatalar { get; }
}

/// <summary>A failed check of a built-in test (Uygulama.Dogrula); deliberately not a Hata.</summary>
public class TestHatasi : Exception
{
    public TestHatasi(string mesaj) : base(mesaj) { }
}

public class KaydetSecenek
{
    /// <summary>No success notice.</summary>
    public bool Sessiz { get; set; }

    /// <summary>Write an audit row.</summary>
    public bool Denetim { get; set; } = true;

    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}
