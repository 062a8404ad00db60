using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Oturum: giriş yapan kullanıcı, rolü ve şemadaki rol tablosuna göre izinleri.</summary>
public sealed class Kimlik
{
    private const string Kolonlar = "`id`, `ad`, `eposta`, `kullanici_adi`, `rol`, `telefon`, `aktif`";
    private readonly Uygulama app;

    public Kimlik(Uygulama app) => this.app = app;

    public Kayit? Kullanici { get; private set; }

    public string Rol => Kullanici?.Metin("rol") ?? "";

    public bool Yonetici => Rol == "yonetici";

    /// <summary>True with no user logged in, for yonetici, or for one of the given roles.</summary>
    public bool RolIzinli(params string[] roller) => Kullanici is null || Yonetici || roller.Contains(Rol);

    public void OturumAc(long id) =>
        Kullanici = app.Db.Satir("SELECT " + Kolonlar + " FROM `sistem_kullanici` WHERE `id` = ?", id)
                    ?? throw new Hata("Kullanıcı bulunamadı.");

    public void OturumAc(Kayit kullanici) => Kullanici = kullanici;

    public void OturumKapat() => Kullanici = null;

    /// <summary>Logs in by e-mail or user name and password; false when they do not match an active user.</summary>
    public bool Giris(string eposta, string sifre)
    {
        var k = app.Db.Satir("SELECT " + Kolonlar + ", `sifre` FROM `sistem_kullanici` WHERE (`eposta` = ? OR `kullanici_adi` = ?) AND `aktif` = 1 ORDER BY `id` LIMIT 1",
            eposta.Trim(), eposta.Trim());
        if (k is null || !SifreDogru(sifre, k.Metin("sifre"))) return false;
        k.Remove("sifre");
        Kullanici = k;
        return true;
    }

    /// <summary>Whether the user may "oku" (read) or "yaz"/"sil" (write) the table; true with no user logged in.</summary>
    public bool Izin(string tablo, string islem)
    {
        if (Kullanici is null || Yonetici) return true;
        var rol = app.Sema.Roller.FirstOrDefault(r => r.Ad == Rol);
        if (rol is null) return false;
        var liste = islem == "oku" ? rol.Oku : rol.Yaz;
        return liste is null || liste.Contains("*") || liste.Contains(tablo);
    }

    /// <summary>Salted PBKDF2 hash as "salt:hash" in base64.</summary>
    public static string SifreOzeti(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(tuz) + ":" + Convert.ToBase64String(Ozet(sifre, tuz));
    }

    public static bool SifreDogru(string sifre, string kayitli)
    {
        var parcalar = kayitli.Split(':');
        if (parcalar.Length != 2) return false;
        return CryptographicOperations.FixedTimeEquals(Ozet(sifre, Convert.FromBase64String(parcalar[0])), Convert.FromBase64String(parcalar[1]));
    }

    private static byte[] Ozet(string sifre, byte[] tuz) => Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32);
}
