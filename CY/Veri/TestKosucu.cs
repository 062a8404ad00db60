using System.IO;

namespace CY.Veri;

/// <summary>
/// Sektörün d.Test ile kaydettiği testlerin başsız koşucusu (--test): yeni bir veritabanında sahip
/// kullanıcıyı açar, oturum açar, demo verisini yükler ve her testi sırayla çalıştırır.
/// </summary>
public static class TestKosucu
{
    public sealed record Sonuc(string Ad, bool Basarili, string Mesaj);

    /// <summary>The program on a fresh database: owner user (yonetici, lowest id) logged in, demo loaded.</summary>
    public static Uygulama Hazirla(Sektor sektor, string dbYolu)
    {
        var app = Uygulama.Ac(sektor, dbYolu);
        app.Kimlik.OturumAc(app.KullaniciOlustur("Firma Sahibi", "sahip@demo.local", Guid.NewGuid().ToString("N"), "yonetici"));
        app.Db.Islem(() =>
        {
            foreach (var yukle in app.Davranis.DemoYukleyiciler) yukle(app);
        });
        return app;
    }

    /// <summary>Runs one test; its changes are undone afterwards so each test sees the same data.</summary>
    public static Sonuc Calistir(Uygulama app, string ad, Action<Uygulama> test)
    {
        var oturum = app.Kimlik.Kullanici;
        try
        {
            app.Db.Islem(() =>
            {
                test(app);
                throw new GeriAl();
            });
            return new Sonuc(ad, true, "");
        }
        catch (GeriAl)
        {
            return new Sonuc(ad, true, "");
        }
        catch (Exception e)
        {
            return new Sonuc(ad, false, e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            if (oturum is not null) app.Kimlik.OturumAc(oturum);
        }
    }

    /// <summary>The whole --test run: one line per test and "N passed, M failed"; 0 only when none failed.</summary>
    public static int Kos(Sektor sektor, TextWriter cikti)
    {
        var yol = Path.Combine(Path.GetTempPath(), "cy-test-" + Guid.NewGuid().ToString("N") + ".db");
        int gecen = 0, kalan = 0;
        try
        {
            using var app = Hazirla(sektor, yol);
            foreach (var (ad, test) in app.Davranis.Testler)
            {
                var sonuc = Calistir(app, ad, test);
                if (sonuc.Basarili) gecen++; else kalan++;
                cikti.WriteLine((sonuc.Basarili ? "PASS  " : "FAIL  ") + ad + (sonuc.Basarili ? "" : " — " + sonuc.Mesaj));
            }
        }
        finally
        {
            foreach (var ek in new[] { "", "-wal", "-shm" })
                if (File.Exists(yol + ek)) File.Delete(yol + ek);
        }
        cikti.WriteLine($"{gecen} passed, {kalan} failed");
        return kalan == 0 ? 0 : 1;
    }

    private sealed class GeriAl : Exception;
}
