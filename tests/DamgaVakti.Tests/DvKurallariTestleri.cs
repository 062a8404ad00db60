/*
 * Pure-input tests of static Dv helpers for working days, month arithmetic, seal range summaries,
 * placeholder substitution and WhatsApp links. They use fixed values only, with no fixture or
 * database.
 */
namespace DamgaVakti.Tests;

/// <summary>Dv rules the built-in d.Test scenarios do not reach.</summary>
public sealed class DvKurallariTestleri
{
    [Fact]
    public void Is_gunu_hafta_sonu_ve_resmi_tatili_atlar()
    {
        // 2026-04-23 is a Thursday holiday, 04-25/26 a weekend.
        Assert.True(Dv.TatilMi("2026-04-23"));
        Assert.True(Dv.TatilMi("2026-04-25 10:00:00"));
        Assert.False(Dv.TatilMi("2026-04-24"));
        // Adding two working days from the Wednesday skips the Thursday holiday and the weekend:
        // Friday is day one and Monday is day two.
        Assert.Equal("2026-04-27", Dv.IsGunuEkle("2026-04-22", 2));
        Assert.Equal(2, Dv.IsGunuSay("2026-04-22", "2026-04-27"));
        // The count is signed, and a later time on the same day counts as zero days.
        Assert.Equal(-2, Dv.IsGunuSay("2026-04-27", "2026-04-22"));
        Assert.Equal(0, Dv.IsGunuSay("2026-04-22", "2026-04-22 18:00:00"));
    }

    [Fact]
    public void Ay_ekle_ay_sonunu_kisaltir()
    {
        // A month-end day is clamped to the target month's last day, 29 in a leap year and 28
        // otherwise, in both directions.
        Assert.Equal("2024-02-29", Dv.AyEkle("2024-01-31", 1));
        Assert.Equal("2025-02-28", Dv.AyEkle("2025-01-31", 1));
        Assert.Equal("2024-02-29", Dv.AyEkle("2024-03-31", -1));
        Assert.Equal("2028-01-15", Dv.AyEkle("2026-01-15 09:30:00", 24));
    }

    [Fact]
    public void Aralik_ozeti_ardisik_numaralari_onek_bazinda_birlestirir()
    {
        // Input order does not matter; numbers are grouped by prefix and consecutive runs are
        // joined with an en dash. A value with no numeric part stays on its own.
        Assert.Equal("KP5001, NS001001–NS001003, NS001005, X",
            Dv.AralikOzeti(["NS001003", "NS001001", "X", "NS001002", "NS001005", "KP5001"]));
        Assert.Equal("", Dv.AralikOzeti([]));
    }

    [Fact]
    public void Degistir_uzun_anahtari_once_dener_ve_degeri_yeniden_taramaz()
    {
        var degerler = new Dictionary<string, string> { ["{a}"] = "{ab}", ["{ab}"] = "X" };
        // "{ab}" is replaced before the shorter "{a}", and the inserted "{ab}" text is not scanned
        // again. An unknown "{c}" is left as it is.
        Assert.Equal("X-{ab}-{c}", Dv.Degistir("{ab}-{a}-{c}", degerler));
    }

    [Fact]
    public void Whatsapp_baglantisi_uluslararasi_numara_ve_kacisli_metinle()
    {
        // A leading 0 becomes the 90 country code, spaces and punctuation are dropped, and the
        // text is URI-escaped. A number too short to be a mobile, or null, yields null.
        Assert.Equal("https://wa.me/905324182210?text=Say%C4%B1n%20Ali%20%26%20O%C4%9Flu", Dv.WaLink("0532 418 22 10", "Sayın Ali & Oğlu"));
        Assert.Equal("https://wa.me/905324182210?text=x", Dv.WaLink("+90 (532) 418-22-10", "x"));
        Assert.Null(Dv.WaLink("418 22 10", "x"));
        Assert.Null(Dv.WaLink(null, "x"));
    }
}
