/*
 * Runs each built-in scenario of the sector as its own theory case through TestKosucu, the same
 * runner that --test uses. It then runs the whole --test path end to end by capturing console
 * output, and checks how command-line options are parsed. All cases share one ProgramFixture
 * through the "program" collection.
 */
using System.IO;
using CY.Arayuz;

namespace DamgaVakti.Tests;

/// <summary>The sector's six built-in d.Test scenarios, each through the runner that --test uses.</summary>
[Collection("program")]
public sealed class SenaryoTestleri(ProgramFixture f)
{
    /// <summary>
    /// Builds a fresh Davranis and lets the sector register into it, because MemberData is static
    /// and runs before any fixture instance exists.
    /// </summary>
    public static TheoryData<string> Adlar()
    {
        var d = new Davranis();
        new DamgaVaktiSektoru().Davranislar(d);
        return new TheoryData<string>(d.Testler.Select(t => t.Ad));
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void Yerlesik_senaryo_gecer(string ad)
    {
        // Single throws if no scenario has this name or if two share it.
        var test = f.App.Davranis.Testler.Single(t => t.Ad == ad).Calistir;
        var sonuc = TestKosucu.Calistir(f.App, ad, test);
        Assert.True(sonuc.Basarili, sonuc.Mesaj);
    }

    [Fact]
    public void Test_secenegi_her_senaryoyu_calistirir_ve_ozet_satiri_yazar()
    {
        // Console.Out is restored in finally so that a throwing Calistir does not leave later
        // tests writing into this StringWriter.
        var eski = Console.Out;
        var cikti = new StringWriter();
        Console.SetOut(cikti);
        try
        {
            Assert.Equal(0, Baslat.Calistir(new DamgaVaktiSektoru(), ["--test"]));
        }
        finally
        {
            Console.SetOut(eski);
        }
        // TrimEntries also removes any trailing '\r', so the checks below work with either line
        // ending.
        var satirlar = cikti.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Equal(6, satirlar.Count(s => s.StartsWith("PASS", StringComparison.Ordinal)));
        Assert.Equal("6 passed, 0 failed", satirlar[^1]);
    }

    [Fact]
    public void Komut_satiri_secenekleri_ayristirilir()
    {
        Assert.Equal(new Baslat.Secenekler("a.db", true, null), Baslat.Ayristir(["--veri", "a.db", "--test"]));
        Assert.Equal(new Baslat.Secenekler(null, false, "ekran"), Baslat.Ayristir(["--ekran-testi", "ekran"]));
        Assert.Throws<ArgumentException>(() => Baslat.Ayristir(["--veri"]));
        Assert.Throws<ArgumentException>(() => Baslat.Ayristir(["--bilinmeyen"]));
        // Ayristir throws on an unknown option, but Calistir turns that into exit code 2 instead
        // of letting the exception escape.
        Assert.Equal(2, Baslat.Calistir(new DamgaVaktiSektoru(), ["--bilinmeyen"]));
    }
}
